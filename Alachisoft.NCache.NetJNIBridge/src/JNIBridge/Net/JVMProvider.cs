using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Alachisoft.NCache.JNIBridge.Net
{
    /// <summary>
    /// Loads the machine's libjvm and keeps the one Java VM of the process. Threads are attached
    /// to it on their first JNI call.
    /// </summary>
    public static unsafe class JVMProvider
    {
        private const int JNI_VERSION_1_8 = 0x00010008;
        private const int JNI_EDETACHED = -2;

        [StructLayout(LayoutKind.Sequential)]
        private struct JavaVMOption
        {
            public IntPtr optionString;
            public IntPtr extraInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct JavaVMInitArgs
        {
            public int version;
            public int nOptions;
            public JavaVMOption* options;
            public byte ignoreUnrecognized;
        }

        // struct sigaction of glibc (x86-64 and arm64): handler, 128-byte mask, then the flags.
        private const int SigactionSize = 152, SaFlagsOffset = 136, SA_ONSTACK = 0x08000000;
        private static readonly int[] HardwareSignals = { 4, 7, 8, 11 }; // SIGILL, SIGBUS, SIGFPE, SIGSEGV

        [DllImport("libc.so.6", SetLastError = true)]
        private static extern int sigaction(int signal, byte* action, byte* oldAction);

        private static readonly object _sync = new object();
        private static IntPtr _jvm;

        /// <summary>
        /// Creates the Java VM unless this process already has one. With no options the class path
        /// is the jars in the "java" folder beside this assembly followed by the CLASSPATH variable;
        /// -Xrs leaves the process's shutdown signals to the .NET host.
        /// </summary>
        public static void InitalizeJavaVM(string[] options)
        {
            lock (_sync)
            {
                if (_jvm != IntPtr.Zero)
                    return;

                IntPtr lib = NativeLibrary.Load(FindLibJvm());
                var getCreated = (delegate* unmanaged<IntPtr*, int, int*, int>)NativeLibrary.GetExport(lib, "JNI_GetCreatedJavaVMs");
                IntPtr vm;
                int count;
                if (getCreated(&vm, 1, &count) == 0 && count > 0)
                {
                    _jvm = vm;
                    return;
                }

                if (options == null)
                    options = new[] { "-Djava.class.path=" + DefaultClassPath(), "-Xrs" };

                var create = (delegate* unmanaged<IntPtr*, IntPtr*, JavaVMInitArgs*, int>)NativeLibrary.GetExport(lib, "JNI_CreateJavaVM");
                JavaVMOption* vmOptions = stackalloc JavaVMOption[options.Length];
                for (int i = 0; i < options.Length; i++)
                    vmOptions[i].optionString = Marshal.StringToCoTaskMemUTF8(options[i]);
                try
                {
                    JavaVMInitArgs args = new JavaVMInitArgs { version = JNI_VERSION_1_8, nOptions = options.Length, options = vmOptions, ignoreUnrecognized = 0 };
                    IntPtr env;
                    // The VM puts its own handlers before the runtime's and calls them on the faulting
                    // thread's stack; the runtime's handler, which runs on the signal stack, then writes
                    // over its own frames (a null reference in .NET ended in "stack smashing detected").
                    // The VM's handlers keep the signal stack the runtime's asked for.
                    int* onStack = stackalloc int[HardwareSignals.Length];
                    byte* action = stackalloc byte[SigactionSize];
                    for (int i = 0; i < HardwareSignals.Length; i++)
                        onStack[i] = sigaction(HardwareSignals[i], null, action) == 0 ? *(int*)(action + SaFlagsOffset) & SA_ONSTACK : 0;
                    int rc = create(&vm, &env, &args);
                    for (int i = 0; i < HardwareSignals.Length; i++)
                        if (onStack[i] != 0 && sigaction(HardwareSignals[i], null, action) == 0)
                        {
                            *(int*)(action + SaFlagsOffset) |= SA_ONSTACK;
                            sigaction(HardwareSignals[i], action, null);
                        }
                    if (rc != 0)
                        throw new InvalidOperationException("JNI_CreateJavaVM failed with code " + rc + ".");
                    _jvm = vm;
                }
                finally
                {
                    for (int i = 0; i < options.Length; i++)
                        Marshal.FreeCoTaskMem(vmOptions[i].optionString);
                }
            }
        }

        /// <summary>
        /// Returns the JNIEnv of the calling thread, attaching it as a daemon thread when it has
        /// none, so no attached .NET thread keeps the VM from shutting down.
        /// </summary>
        internal static IntPtr AttachCurrentThread()
        {
            if (_jvm == IntPtr.Zero)
                InitalizeJavaVM(null);

            IntPtr* functions = *(IntPtr**)_jvm;
            IntPtr env;
            int rc = ((delegate* unmanaged<IntPtr, IntPtr*, int, int>)functions[6])(_jvm, &env, JNI_VERSION_1_8);
            if (rc == JNI_EDETACHED)
                rc = ((delegate* unmanaged<IntPtr, IntPtr*, IntPtr, int>)functions[7])(_jvm, &env, IntPtr.Zero);
            if (rc != 0)
                throw new InvalidOperationException("Unable to attach the thread to the Java VM (code " + rc + ").");
            return env;
        }

        /// <summary>
        /// JAVA_HOME first, then the JDK that the "java" on the PATH belongs to, then Debian's
        /// default-java.
        /// </summary>
        private static string FindLibJvm()
        {
            var homes = new List<string>();
            string javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
            if (!string.IsNullOrEmpty(javaHome))
                homes.Add(javaHome);

            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
            {
                string java = Path.Combine(dir, "java");
                if (dir.Length == 0 || !File.Exists(java))
                    continue;
                FileSystemInfo target = new FileInfo(java).ResolveLinkTarget(true);
                homes.Add(Path.GetDirectoryName(Path.GetDirectoryName(target?.FullName ?? java)));
                break;
            }
            homes.Add("/usr/lib/jvm/default-java");

            foreach (string home in homes)
            {
                string path = Path.Combine(home, "lib", "server", "libjvm.so");
                if (File.Exists(path))
                    return path;
            }
            throw new DllNotFoundException("libjvm.so not found; set JAVA_HOME to a Java 17 or later installation.");
        }

        private static string DefaultClassPath()
        {
            string folder = Path.Combine(AppContext.BaseDirectory, "java");
            IEnumerable<string> jars = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.jar").OrderBy(f => f) : Enumerable.Empty<string>();
            string classPath = Environment.GetEnvironmentVariable("CLASSPATH");
            if (!string.IsNullOrEmpty(classPath))
                jars = jars.Append(classPath);
            return string.Join(":", jars);
        }
    }
}

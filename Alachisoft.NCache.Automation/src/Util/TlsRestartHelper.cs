/*
 * Runs the restart that follows a TLS configuration change and reports its progress both as text
 * on an IOutputConsole and as a PowerShell progress bar. A cmdlet confirms with ConfirmRestart,
 * shows the first phase with BeginApply while it applies the settings, then calls
 * RestartComponents. RestartComponents reads each node's running caches and bridges, asks
 * TlsRestartUtility to order them into steps, and runs each step. It keeps one cache-server
 * connection per node for the whole call. Failures are collected instead of thrown, so one bad
 * node or step does not stop the rest, and the boolean result reports whether everything
 * succeeded.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using Alachisoft.NCache.Automation.ToolsOutput;
using Alachisoft.NCache.Automation.ToolsParametersBase;
using Alachisoft.NCache.Client;
using Alachisoft.NCache.Management;
using Alachisoft.NCache.Management.ServiceControl;
using Alachisoft.NCache.Management.Util;
using Alachisoft.NCache.ServiceControl;

namespace Alachisoft.NCache.Automation.Util
{
    internal static class TlsRestartHelper
	{
		/// <summary>
		/// Thirty-second timeout used both for cache-server and for bridge-server connections.
		/// </summary>
		private static readonly TimeSpan ConnectTimeout = new TimeSpan(0, 0, 0, 30);

		/// <summary>
		/// Every progress record uses this id, so they all update one bar, and the completion
		/// record closes that same bar.
		/// </summary>
		private const int ProgressActivityId = 1;

		/// <summary>
		/// Index 0 is the apply phase. A step's position in TlsRestartUtility.Phases is also used
		/// as its index here, so the two arrays must stay in the same order. The length (4) sets
		/// the "Step n of 4" text and the weight of the apply phase in the percentage.
		/// </summary>
		private static readonly string[] PhaseTitles = new string[]
		{
			"Apply TLS configuration",
			"Restart NCache Execution Service",
			"Restart caches",
			"Restart NCache Bridge Service and bridges"
		};

		internal static string RestartNotice(string action) {
			return action + " TLS restarts all caches, the NCache Bridge Service and its bridges, and the NCache Execution Service on the specified node(s). " +
				   "Connected clients will be disconnected until the restart finishes. This may take several minutes.";
		}

		/// <summary>
		/// With force set there is no prompt. When the user declines, the method says nothing was
		/// changed and returns false.
		/// </summary>
		internal static bool ConfirmRestart(ParameterBase cmdlet, bool force) {
			if (force)
				return true;

			cmdlet.OutputProvider.WriteLine("");
			if (ToolsUtil.PromptUser("Do you want to continue (Y or N)? ", cmdlet.isPowershell, cmdlet))
				return true;

			cmdlet.OutputProvider.WriteLine("");
			cmdlet.OutputProvider.WriteLine("TLS settings were not changed and nothing was restarted.");
			return false;
		}

		/// <summary>
		/// Picks the address used for this machine. It asks the local cache service for its bind
		/// IP, then for its cluster IP, and swallows any connection or call failure. If no address
		/// is found it falls back to ToolsUtil.GetServiceBindedIP, and then to the machine name.
		/// </summary>
		internal static string LocalNode() {
			try {
				using (var service = new NCacheRPCService(Environment.MachineName)) {
					var server = service.GetCacheServer(ConnectTimeout, true);
					try {
						string address = null;
						try { address = server.GetBindIP(); } catch (Exception) { }

						if (string.IsNullOrEmpty(address)) {
							try { address = server.GetClusterIP(); } catch (Exception) { }
						}

						if (!string.IsNullOrEmpty(address))
							return address;
					} finally {
						server.Dispose();
					}
				}
			} catch (Exception) { }

			string bindIp = ToolsUtil.GetServiceBindedIP();
			if (!string.IsNullOrEmpty(bindIp))
				return bindIp;

			return Environment.MachineName;
		}

		private static string Activity(bool enabling) {
			return enabling ? "Applying TLS" : "Disabling TLS";
		}

		/// <summary>
		/// Writes the "Step 1 of 4" header and sets the bar to 0% before the settings are applied.
		/// </summary>
		internal static void BeginApply(System.Management.Automation.PSCmdlet cmdlet, IOutputConsole output, bool enabling) {
			WritePhase(output, 0);
			WriteProgress(cmdlet, enabling, TlsRestartHelper.PhaseTitles[0] + "...", 0);
		}

		/// <summary>
		/// Returns true only when every node was read and every step succeeded. A node that cannot
		/// be read is recorded as a failure and contributes no steps, while the other nodes go on.
		/// </summary>
		internal static bool RestartComponents(System.Management.Automation.PSCmdlet cmdlet, IOutputConsole output, IList<string> nodes, string userId, string password, bool enabling) {
			var failures = new List<string>();
			var connections = new Dictionary<string, ICacheServer>(StringComparer.OrdinalIgnoreCase);

			try {
				WriteProgress(cmdlet, enabling, "Reading the running caches and bridges of the selected nodes...", PercentAfterApply(0, 1));

				var states = new List<TlsRestartNodeState>();
				foreach (var node in nodes) {
					try {
						states.Add(TlsRestartUtility.ReadNode(node, Connect(connections, node), userId, password, () => ConnectBridge(node)));
					} catch (Exception ex) {
						failures.Add(node + ": the running caches and bridges could not be read: " + ex.Message);
						output.WriteErrorLine(failures[failures.Count - 1]);
					}
				}

				var steps = TlsRestartUtility.BuildSteps(states);
				var shown = 0;
				for (int i = 0; i < steps.Count; i++) {
					var step = steps[i];

					// Prints headers for each phase up to this step's phase, so phases with no
					// steps show "Nothing to restart". For example, if shown is 0 and the phase is
					// 2, phase 1 is printed as empty and phase 2 as active. A phase missing from
					// Phases gives -1, and then no header is printed.
					var phase = Array.IndexOf(TlsRestartUtility.Phases, step.Phase);
					while (shown < phase)
						WritePhase(output, ++shown, nothingToDo: shown != phase);

					WriteProgress(cmdlet, enabling, step.Text + "...", PercentAfterApply(i, steps.Count));

					try {
						// Steps without a node get no cache connection. The bridge connection is
						// opened only if RunStep calls the delegate.
						var result = TlsRestartUtility.RunStep(step, step.Node == null ? null : Connect(connections, step.Node),
							() => ConnectBridge(step.Node), userId, password, null);

						output.WriteLine("    " + step.Text + "... " + (string.IsNullOrEmpty(result) ? "Done" : result));
					} catch (Exception ex) {
						var message = (step.Node == null ? "" : step.Node + ": ") + step.Text + " failed: " + ex.Message;
						failures.Add(message);
						output.WriteErrorLine("    " + message);
					}
				}

				// Prints the remaining phases as empty so the output always lists all four.
				while (shown < TlsRestartHelper.PhaseTitles.Length - 1)
					WritePhase(output, ++shown, nothingToDo: true);
			} finally {
				// Runs even when an exception escapes, so connections are disposed, any dispose
				// error is ignored, and the progress bar is closed.
				foreach (var server in connections.Values) {
					try { server.Dispose(); } catch (Exception) { }
				}

				CompleteProgress(cmdlet, enabling);
			}

			output.WriteLine("");
			if (failures.Count == 0) {
				output.WriteLine("The caches, bridges, NCache Bridge Service and NCache Execution Service on " + string.Join(", ", nodes) +
								 " were restarted with the new TLS configuration.");
				return true;
			}

			output.WriteErrorLine("The TLS configuration was applied, but some components could not be restarted. Restart them manually for the change to take effect.");
			return false;
		}

		/// <summary>
		/// Opens at most one connection per node, matching names case-insensitively. If
		/// GetCacheServer throws, nothing is cached, so a later call for that node tries again.
		/// </summary>
		private static ICacheServer Connect(Dictionary<string, ICacheServer> connections, string node) {
			ICacheServer server;
			if (!connections.TryGetValue(node, out server)) {
				server = new NCacheRPCService(node).GetCacheServer(ConnectTimeout, true);
				connections[node] = server;
			}
			return server;
		}

		/// <summary>
		/// Opens a new bridge connection on every call; these connections are not kept in the
		/// per-node cache.
		/// </summary>
		private static IBridgeServer ConnectBridge(string node) {
			return new NCBridgeRPCService(node).GetBridgeServer(ConnectTimeout);
		}

		/// <summary>
		/// Takes a 0-based phase index and prints it 1-based.
		/// </summary>
		private static void WritePhase(IOutputConsole output, int phase, bool nothingToDo = false) {
			output.WriteLine("");
			output.WriteLine("Step " + (phase + 1) + " of " + TlsRestartHelper.PhaseTitles.Length + ": " + TlsRestartHelper.PhaseTitles[phase]);

			if (nothingToDo)
				output.WriteLine("    Nothing to restart.");
		}

		/// <summary>
		/// The apply phase takes 100/4 = 25%, and the steps share the other 75%. For example,
		/// done=2 and total=4 gives 25 + 150/4 = 62. With no steps the result is 25.
		/// </summary>
		private static int PercentAfterApply(int done, int total) {
			var applyWeight = 100 / TlsRestartHelper.PhaseTitles.Length;
			if (total <= 0) return applyWeight;
			return applyWeight + ((100 - applyWeight) * done) / total;
		}

		/// <summary>
		/// Clamps the percentage to 0–100. It skips a null cmdlet and ignores any failure, so
		/// progress display never stops the restart.
		/// </summary>
		private static void WriteProgress(System.Management.Automation.PSCmdlet cmdlet, bool enabling, string status, int percent) {
			try {
				var record = new ProgressRecord(TlsRestartHelper.ProgressActivityId, Activity(enabling), status) { PercentComplete = Math.Max(0, Math.Min(100, percent)) };
				if (cmdlet != null) cmdlet.WriteProgress(record);
			} catch (Exception) { }
		}

		private static void CompleteProgress(System.Management.Automation.PSCmdlet cmdlet, bool enabling) {
			try {
				var record = new ProgressRecord(TlsRestartHelper.ProgressActivityId, Activity(enabling), "Completed") { RecordType = ProgressRecordType.Completed };
				if (cmdlet != null) cmdlet.WriteProgress(record);
			} catch (Exception) { }
		}
	}
}

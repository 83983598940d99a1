/*
 * Provides two PowerShell parameter attributes for a TLS client certificate path. The
 * transformation turns what the user typed into a file-system path relative to the current
 * PowerShell location. The validation then rejects an empty path, a directory or a missing file.
 */
using System;
using System.IO;
using System.Management.Automation;

namespace Alachisoft.NCache.Automation.Util

{

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public sealed class ResolveTlsCertPathAttribute : ArgumentTransformationAttribute
	{
		/// <summary>
		/// Non-strings and blank input pass through unchanged. If the path cannot be resolved, the
		/// trimmed text is returned instead.
		/// </summary>
		public override object Transform(EngineIntrinsics engineIntrinsics, object inputData)
		{
			string text = (UnwrapString(inputData));
			if (string.IsNullOrWhiteSpace(text) || engineIntrinsics == null)
			{
				return inputData;
			}
			try
			{
				return engineIntrinsics.SessionState.Path.GetUnresolvedProviderPathFromPSPath(text.Trim());
			}
			catch (Exception)
			{
				return text.Trim();
			}
		}

		/// <summary>
		/// Unwraps a PSObject to its base object and returns null for anything that is not a
		/// string.
		/// </summary>
		internal static string UnwrapString(object value) {
			var psObject = value as PSObject;
			if (psObject != null)
				value = psObject.BaseObject;

			return value as string;
		}
	}

	[AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
	public sealed class ValidateTlsCertPathAttribute : ValidateArgumentsAttribute
	{
		protected override void Validate(object arguments, EngineIntrinsics engineIntrinsics)
		{
			string text = GetError(ResolveTlsCertPathAttribute.UnwrapString(arguments));
			if (text != null)
			{
				throw new ValidationMetadataException(text);
			}
		}

		/// <summary>
		/// Returns null when the path names an existing file; otherwise it returns the message to
		/// show the user.
		/// </summary>
		public static string GetError(string path) {
			if (string.IsNullOrWhiteSpace(path))
				return "The TLS client certificate path is empty.";

			if (Directory.Exists(path))
				return "'" + path + "' is a directory. Specify the client certificate file (a PEM file with the private key, the certificate and any intermediates).";

			if (!File.Exists(path))
				return "The TLS client certificate file '" + path + "' was not found.";

			return null;
		}
	}
}

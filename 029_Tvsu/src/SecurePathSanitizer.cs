/*
 * Validates a local name or absolute URI string. It throws ArgumentException when the input is
 * empty, too long or holds disallowed characters, and otherwise returns the trimmed text.
 */
using System;
using System.Text.RegularExpressions;

public static class SecurePathSanitizer
{
	public static string SanitizeLocalPath(string inputPath)
	{
		if (string.IsNullOrWhiteSpace(inputPath))
		{
			throw new ArgumentException("Input path cannot be empty.");
		}
		// The length and '..' checks run on the untrimmed input, so surrounding spaces count
		// toward the 255 limit.
		if (inputPath.Length > 255)
		{
			throw new ArgumentException("Input path exceeds maximum length.");
		}
		if (inputPath.Contains(".."))
		{
			throw new ArgumentException("Input path cannot contain '..'.");
		}
		// Slashes, backslashes and colons are rejected, so only a single name component passes,
		// never a multi-level or rooted path.
		if (Regex.IsMatch(inputPath, "[<>:\\\"/\\\\|?*]"))
		{
			throw new ArgumentException("Input path contains invalid characters.");
		}
		return inputPath.Trim();
	}

	public static string SanitizeUri(string inputUri)
	{
		if (string.IsNullOrWhiteSpace(inputUri))
		{
			throw new ArgumentException("URI cannot be empty.");
		}
		string text = inputUri.Trim();
		// Only letters, digits and : / ? & = # . _ - pass, so percent-escapes, spaces, '+' and '~'
		// are rejected.
		if (Regex.IsMatch(text, "[^a-zA-Z0-9:/?&=#._-]"))
		{
			throw new ArgumentException("URI contains invalid characters.");
		}
		if (!Uri.IsWellFormedUriString(text, UriKind.Absolute))
		{
			throw new ArgumentException("URI is not well-formed.");
		}
		return text;
	}
}

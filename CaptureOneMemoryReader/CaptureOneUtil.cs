/*
 * Each call opens a fresh CaptureOneMemoryReader, attaches to the given process, runs one scan or
 * object refresh, builds display text, then disposes the reader. ParseAddress turns typed hex text
 * into the address RefreshManagedObjectText needs.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Diagnostics.Runtime;

namespace CaptureOneMemoryReader
{
    public static class CaptureOneUtil
	{
		public static List<string> FindVariants(int pid) {
			using (var reader = new CaptureOneMemoryReader())
			{
				reader.Attach(pid);
				var result = reader.ScanPrimaryVariantPresenters();
				// ToList runs inside the using block, so every item is converted before the reader
				// is disposed.
				return result.Select(item => item.ToDisplayText()).ToList();
			}
		}

		public static string GetVariantsText(int pid) {
			var results = FindVariants(pid);
			if (results.Count == 0)
				return "No Variant types found.";

			return string.Join(Environment.NewLine, results);
		}

		public static string RefreshManagedObjectText(int pid, ulong address) {
			using (var reader = new CaptureOneMemoryReader())
			{
				reader.Attach(pid);
				var refreshed = reader.RefreshObject(address);
				return refreshed.ToDisplayText();
			}
		}

		public static UInt64 ParseAddress(string addressText) {
			if (string.IsNullOrWhiteSpace(addressText))
				throw new ArgumentException("Object address is required.", nameof(addressText));

			var trimmed = addressText.Trim();
			if (trimmed.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
				trimmed = trimmed.Substring(2);

			// AllowHexSpecifier takes bare hex digits only, hence the trim and prefix removal;
			// "0x1A2B" yields 6699.
			return UInt64.Parse(trimmed, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
		}
	}
}

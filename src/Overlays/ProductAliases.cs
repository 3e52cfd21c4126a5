/*
 * Maps product names to one canonical resource name and back, and checks a request against it.
 * EvaluateRequest returns a message for the first failed check and sets its two add-on flags only
 * when the earlier checks pass.
 */
using System;
using System.Collections.Generic;
using Resources;

namespace Overlays
{
	public static class ProductAliases
	{
		public const string AutoModeTag = "TALSATEC_AUTO";
		public const string ProTag = "MCE_PRO";
		public const string SuiteName = "VelneFen";
		public const string SuiteLabel = "VelneFen";
		public const string ProEdition = "MCE_PRO";

		/// <summary>
		/// The two inputs equal to BXk() or BXL() both map to U(). Anything else gives null, which
		/// EvaluateRequest reports as unknown.
		/// </summary>
		public static string Canonicalize(string a)
		{
			string b = a ?? StringResources.B();
			if (b == null) return null;
			if (b == StringResources.BXk()) return StringResources.U();
			if (b == StringResources.BXL()) return StringResources.U();
			return null;
		}

		public static string ToAlias(string a)
		{
			if (a == StringResources.U()) return StringResources.BXk();
			if (a == StringResources.U()) return StringResources.BXL();
			return null;
		}

		/// <summary>
		/// Checks run in order: a known name, then a board equal to the canonical name, then flag
		/// b. A null or empty board is shown as Ce(). Null is returned once all checks pass and c
		/// is true.
		/// </summary>
		public static string EvaluateRequest(string a, string board, bool b, ICollection<string> addonIds, out bool c, out bool d)
		{
			c = false; d = false;
			string x = Canonicalize(a);
			if (x == null) return StringResources.BXl() + a;
			if (board != x)
			{
				return StringResources.BXM() +
					(string.IsNullOrEmpty(board) ? StringResources.Ce() : board) +
					StringResources.BXm() + a + StringResources.oR() + x;
			}
			if (!b) return StringResources.BXN();

			c = addonIds != null && addonIds.Contains(StringResources.xB());
			d = c && addonIds.Contains(StringResources.TE());
			if (!c) { d = false; return StringResources.BXn(); }
			return null;
		}
	}
}

/*
 * Tracks which owner id holds each account-and-product slot, so a second owner cannot claim a slot
 * another already holds. Keys join the account to the product's resolved alias, so products that
 * resolve to one alias share a slot. RegisterAccountOwner claims a slot or returns refusal text.
 * Unregister releases a slot only for its holder. IsRegistered and CountForAccount read the table,
 * and every access goes through the same lock.
 */
using System;
using System.Collections.Generic;
using Licensing2;
using Resources;

namespace App.Guard
{
	/// <summary>Keeps one automated owner per account and product.</summary>
	public static class AutoTradeGuard
	{
		public const string BlockedSecondAutoCode = "BLOCKED_SECOND_AUTO_SAME_ACCOUNT";

		private static readonly object syncRoot = new object();
		/// <summary>
		/// Slots are keyed case-insensitively by the built key, while display names are keyed
		/// ordinally by owner id.
		/// </summary>
		private static readonly Dictionary<string, string> owners = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		private static readonly Dictionary<string, string> ownerNames = new Dictionary<string, string>(StringComparer.Ordinal);

		private static string BuildKey(string account, string product)
		{
			// A null account becomes empty, so the key is the separator followed by the alias.
			return (account ?? StringResources.Empty()) + StringResources.FieldSeparator() + LicenseAliases.ResolveAlias(product);
		}

		public static string RegisterAccountOwner(string account, string product, string ownerId, string ownerName)
		{
			// With no account or owner id, nothing is recorded and null (no conflict) is returned.
			if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(ownerId))
				return null;
			string alias = LicenseAliases.ResolveAlias(product);
			string key = BuildKey(account, product);
			lock (syncRoot)
			{
				string existingOwner;
				// The same owner registering again passes and refreshes its stored name.
				if (owners.TryGetValue(key, out existingOwner) && existingOwner != ownerId)
				{
					string existingName;
					ownerNames.TryGetValue(existingOwner, out existingName);
					// The refusal names the account and the alias group, and adds the holder's
					// name only when one was stored.
					return StringResources.SecondAutoPrefix() + account + StringResources.SecondAutoProductText() + LicenseAliases.AliasGroup(alias)
						+ (string.IsNullOrEmpty(existingName) ? StringResources.Empty() : StringResources.OwnerPrefix() + existingName + StringResources.OwnerSuffix())
						+ StringResources.SecondAutoSuffix();
				}
				owners[key] = ownerId;
				ownerNames[ownerId] = ownerName ?? StringResources.Empty();
				return null;
			}
		}

		public static void Unregister(string account, string product, string ownerId)
		{
			if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(ownerId))
				return;
			string key = BuildKey(account, product);
			lock (syncRoot)
			{
				string existingOwner;
				// A caller that does not hold the slot leaves it untouched.
				if (owners.TryGetValue(key, out existingOwner) && existingOwner == ownerId)
					owners.Remove(key);
				ownerNames.Remove(ownerId);
			}
		}

		public static bool IsRegistered(string account, string product, string ownerId)
		{
			lock (syncRoot)
			{
				string existingOwner;
				// A null account returns false before any key is built.
				return account != null && owners.TryGetValue(BuildKey(account, product), out existingOwner) && existingOwner == ownerId;
			}
		}

		public static int CountForAccount(string account)
		{
			int count = 0;
			lock (syncRoot)
			{
				foreach (string key in owners.Keys)
				{
					// This prefix match counts every product slot under the account, ignoring
					// case, so an account holding two aliases yields 2.
					if (key.StartsWith((account ?? StringResources.Empty()) + StringResources.FieldSeparator(), StringComparison.OrdinalIgnoreCase))
						count++;
				}
			}
			return count;
		}

		public static void ClearRegistrations()
		{
			lock (syncRoot)
			{
				owners.Clear();
				ownerNames.Clear();
			}
		}
	}
}

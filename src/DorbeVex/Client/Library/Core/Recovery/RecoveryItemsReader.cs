using System;
using System.Linq;
using System.Text.RegularExpressions;
using DorbeVex.Client.Library.Core.User;
using SOS.Client.Core.Domain;
using SOS.SDK.Contracts.DataContracts;

namespace DorbeVex.Client.Library.Core.Recovery
{
    /// <summary>
    /// Reads what can be restored from the account's recovery index.
    /// </summary>
    public class RecoveryItemsReader
    {
        /// <summary>
        /// The files of the chosen items, a folder giving every file below it; each keeps the
        /// folder its item lies in.
        /// </summary>
        public DataUnit[] GetDataUnits(Account account, RecoveryItemContract[] items)
        {
            var files = new RecoveryStore(account).Files();
            return items.SelectMany(item => files
                    .Where(f => item.IsFolder ? RecoveryPaths.IsUnder(f.Path(), RecoveryPaths.Trim(item.Path)) : string.Equals(f.Path(), item.Path, StringComparison.OrdinalIgnoreCase))
                    .Select(f =>
                    {
                        f.SelectionFolder = RecoveryPaths.Parent(item.Path);
                        return f;
                    }))
                .GroupBy(f => f.Path(), StringComparer.OrdinalIgnoreCase)
                .Select(g => (DataUnit)g.First())
                .ToArray();
        }

        /// <summary>
        /// The folders and files right under the path (the tops for an empty path) whose names
        /// match the filter: * for any characters, ? for one; an empty filter matches all.
        /// </summary>
        public RecoveryItemContract[] GetRecoveryItems(Account account, string path, string filter)
        {
            var pattern = string.IsNullOrEmpty(filter) ? null
                : new Regex("^" + Regex.Escape(filter).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
            return new RecoveryStore(account).List(path)
                .Select(unit => new RecoveryItemContract
                {
                    Path = unit.Path(),
                    Name = RecoveryPaths.Name(unit.Path()),
                    IsFolder = unit.IsContainer,
                    SizeBytes = unit.IsContainer ? 0 : unit.Size,
                    ModifiedUtc = unit.IsContainer ? default(DateTime) : unit.ModificationTimeUtc()
                })
                .Where(item => pattern == null || pattern.IsMatch(item.Name))
                .ToArray();
        }
    }
}

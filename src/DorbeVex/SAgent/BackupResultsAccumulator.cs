/*
 * Tallies the counts and byte sizes of a backup run and groups failed file paths by error message.
 * AddToResult adds an amount to the one counter picked by BackupResultType, while AddError counts
 * a failed file and records its path under its message. The totals and the sorted error view are
 * recomputed on each read.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Linq;

using DorbeVex.Client.Library.Core.User;

#endregion

namespace DorbeVex.SAgent {
	/// <summary>
	/// Accumulator class, to hold results of whole backup process.
	/// </summary>
	public class BackupResultsAccumulator {
		/// <summary>
		/// Cap on distinct error messages kept; AddError compares with &gt;, so up to 5001 messages
		/// can be stored before recording stops for every message, including ones already present.
		/// </summary>
		private const int MaxRemainingErrorsToCollect = 5000;

		public BackupResultsAccumulator(Account account) {
			Account = account;
		}

		public Account Account { get; private set; }
		public long UploadedFilesCount { get; private set; }
		public long UnchangedFilesCount { get; private set; }
		public long TotalFilesProcessedCount { get; private set; }
		public long ErrorFilesCount { get; private set; }
		public long UploadedFilesSize { get; private set; }
		public long ErrorFilesSize { get; private set; }
		public long UnchangedFilesSize { get; private set; }
		/// <summary>
		/// Sums uploaded, error and unchanged files only; TotalFilesProcessedCount is a separate
		/// counter and is not part of this total.
		/// </summary>
		public long TotalFilesCount { get { return ( UploadedFilesCount + ErrorFilesCount + UnchangedFilesCount ); } }
		public long TotalFilesSize { get { return ( UploadedFilesSize + ErrorFilesSize + UnchangedFilesSize ); } }

		private readonly Dictionary<string, List<string>> filesErrors = new Dictionary<string, List<string>>();
		public bool HasErrors { get { return filesErrors.Count > 0; } }
		/// <summary>
		/// Each read builds a new dictionary from the entries sorted by how many paths each message
		/// holds, fewest first.
		/// </summary>
		public IEnumerable<KeyValuePair<string, List<string>>> FilesErrors { get { return filesErrors.OrderBy( keyValuePair => keyValuePair.Value.Count ).ToDictionary( keyValuePair => keyValuePair.Key, keyValuePair => keyValuePair.Value ); } }

		public void AddToResult( BackupResultType type, long amount ) {
			switch( type ) {
				case BackupResultType.FileUploaded:
					UploadedFilesCount = UploadedFilesCount + amount;
					break;
				case BackupResultType.FileUnchanged:
					UnchangedFilesCount = UnchangedFilesCount + amount;
					break;
				case BackupResultType.FileProcessed:
					TotalFilesProcessedCount = TotalFilesProcessedCount + amount;
					break;
				case BackupResultType.UploadedFileSize:
					UploadedFilesSize = UploadedFilesSize + amount;
					break;
				case BackupResultType.ErrorFileSize:
					ErrorFilesSize = ErrorFilesSize + amount;
					break;
				case BackupResultType.UnchangedFileSize:
					UnchangedFilesSize = UnchangedFilesSize + amount;
					break;
				default:
					// Any other BackupResultType throws; error counts rise only through AddError.
					throw new NotImplementedException( "String not implemented: BackupResultsAccumulator.BackupEntity" );
			}
		}

		public void AddError( string filePath, string error ) {
			// Counted before the cap check, so ErrorFilesCount stays exact even after paths are no
			// longer recorded.
			ErrorFilesCount++;

			if( filesErrors.Count > MaxRemainingErrorsToCollect )
				return;

			if( !filesErrors.ContainsKey( error ) ) {
				filesErrors.Add( error, new List<string>() );
			}
			filesErrors[ error ].Add( filePath );
		}
	}
}

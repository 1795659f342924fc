/*
 * Manages a per-account local cache of baseline files and its database records. AddToCache either
 * copies a baseline's stream into the cache folder and registers it, or, for a delta, updates the
 * entry of the existing baseline. DeleteFromCache and CleanupCache remove files from disk through
 * RemoveFile before dropping their rows, and ShouldCache decides from CacheLevel whether a file
 * qualifies.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;

using DorbeVex.Client.Library.Core;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Exceptions;
using DorbeVex.Common;
using DorbeVex.Common.DB;

#endregion

namespace DorbeVex.SAgent {
	/// <summary>
	/// Cache Repository.
	/// </summary>
	public class CacheRepository {
		private const int FILE_EXIST_RETRIES = 5;

		private readonly Account account;

		protected CloudRepository cloudRepository;
		protected readonly string cacheFolder;

		public CacheRepository( Account account ) {
			Guard.AgainstNull( account, "account" );

			this.account = account;

			cloudRepository = new CloudRepository();

			cacheFolder = UserSettings.Load( account.Login ).FolderCache;

			// The user's own FolderCache wins; the application-wide folder is used when it is null
			// or empty.
			if( String.IsNullOrEmpty( cacheFolder ) )
				cacheFolder = ApplicationSettings.CacheFolder;
		}

		/// <summary>
		/// Determines if a file Should be cached or not.
		/// </summary>
		/// <param name="file">File</param>
		/// <see cref="T:DorbeVex.Client.Library.Core.DataUnit" />
		public bool ShouldCache( DataUnit file ) {
			// Disabled never caches, FileExtension checks only the extension, and any other level
			// requires both extension and size to pass.
			if( account.CacheLevel == CacheLevel.Disabled ) return false;

			// Only check file extension.
			if( account.CacheLevel == CacheLevel.FileExtension ) return ApplicationSettings.CanCache( file.Extension );

			// Check both extension and size.
			return ( ApplicationSettings.CanCache( file.Extension ) && ApplicationSettings.CanCache( file.Size ) );
		}

		/// <summary>
		/// Add file cache.
		/// </summary>
		/// <param name="cloudFile">Cloud File.</param>
		public void AddToCache( CloudFile cloudFile ) {
			if( cloudFile.IsBaseline ) {
				CacheBaseline( cloudFile.Baseline, cloudFile );
			} else {
				CacheBaselineData( cloudFile.Baseline );
			}
		}

		private void CacheBaselineData( DataUnit baseline ) {
			// A result of zero means no cached baseline exists for this path, so a delta cannot be
			// cached and an exception is thrown.
			int res = cloudRepository.UpdateCacheForDelta( account.Login, baseline.Path );

			// It is not possible to perform DeltaBackup without Having a Baseline.
			if( res == 0 ) {
				throw new SOSException( "No baseline to create a cache for." );
			}
		}

		private void CacheBaseline( DataUnit baseline, CloudFile cloudFile ) {

			// Drops any earlier cache file and record for this path first, so a null or empty
			// stream below leaves no cache entry at all.
			DeleteFromCache( new[] { cloudFile.Baseline.Path } );

			string localFileName = Path.Combine( cacheFolder, cloudFile.NameWithoutExtension );

			if( !Directory.Exists( cacheFolder ) ) {
				Directory.CreateDirectory( cacheFolder );
			}

			Stream stream = baseline.OpenStream();
			if( stream != null && stream != Stream.Null ) {
				using( stream ) {
					try {
						using( FileStream fs = new FileStream( localFileName, FileMode.Create, FileAccess.Write ) ) {
							// Copies in 1 MiB blocks until Read returns 0.
							byte[] data = new byte[1048576];
							int bytes;
							while( ( bytes = stream.Read( data, 0, data.Length ) ) > 0 ) {
								fs.Write( data, 0, bytes );
							}
						}

						// Registered only after the whole copy succeeds; on any failure the
						// partial file is removed with up to 5 attempts and the error is logged,
						// not rethrown.
						cloudRepository.InsertBaselineIntoCache( account.Login, baseline.Path, localFileName, ( ( DataUnit )cloudFile ).ID, account.Id );
					} catch( Exception e ) {
						SysLog.Error( e );

						RemoveFile( localFileName, FILE_EXIST_RETRIES );
					}
				}
			}
		}

		public void DeleteFromCache( string[] baselines ) {
			// Entries with a null or empty path are skipped, and the files go before their rows.
			string[] dataToDelete = cloudRepository.GetCachePath( account.Login, baselines );
			foreach( string path in dataToDelete ) {
				if( !String.IsNullOrEmpty( path ) ) {
					RemoveFile( path, 2 );
				}
			}
			cloudRepository.DeleteFromCacheDb( account.Login, baselines );
		}

		/// <summary>
		/// Cleanups the not in use baselines.
		/// </summary>
		public void CleanupCache() {
			IDatabase conn = DB.Config();

			List<string> onlyFilesNotExist = new List<string>();
			List<string> fileInDB = new List<string>();
			// A row's HashedPath file is deleted when its File no longer exists, or when no row
			// for that File has a non-null Baseline and no BackupPlan of this login is a
			// case-insensitive prefix of it; every other row is kept.
			foreach( DatabaseRow row in conn.ExecuteQuery( "SELECT File, HashedPath, BackupLogin FROM CacheFileXRef WHERE BackupLogin=?", account.Login ) ) {
				string file = row[ "File" ].ToString();
				string hashedPath = row[ "HashedPath" ].ToString();

				Boolean needToUpdate = false;

				if( !File.Exists( file ) ) {
					onlyFilesNotExist.Add( file );
					needToUpdate = true;
				} else if( conn.ExecuteScalar<int>( "SELECT COUNT(Baseline) FROM CacheFileXRef WHERE File=? AND BackupLogin=?", file, account.Login ) > 0 ) {
					// Do nothing
				} else if( !conn.ExecuteQuery( "SELECT BackupPlan FROM Baselines WHERE BackupLogin=?", account.Login ).Any( row2 => file.StartsWith( row2[ "BackupPlan" ].ToString(), StringComparison.OrdinalIgnoreCase ) ) ) {
					fileInDB.Add( file );
					needToUpdate = true;
				}

				if( needToUpdate ) {
					RemoveFile( hashedPath, 2 );
				}
			}

			// Both groups go through DeleteFromCacheDb; the missing-file group is also passed to
			// the statement below.
			fileInDB.AddRange( onlyFilesNotExist );

			cloudRepository.DeleteFromCacheDb( account.Login, fileInDB.ToArray() );

			if( onlyFilesNotExist.Count == 0 ) return;

			// Batch delete of records with File that wasn't found
			using( IDbConnection connection = conn.GetNewConnection() ) {
				using( conn.ExecuteInBulk( connection ) ) {
					using( IDbCommand removeCacheData = connection.CreateCommand() ) {
						removeCacheData.CommandText = "DELETE FROM CacheFileXRef WHERE BackupLogin = ? and File = ?  AND Baseline IN (SELECT Baselines.Id FROM Baselines, CacheFileXRef WHERE Baselines.Id = CacheFileXRef.Baseline AND CacheFileXRef.BackupLogin=?)";
						// Prepared once and run per missing file, limited to rows whose Baseline
						// belongs to this login's Baselines.
						removeCacheData.Prepare();
						foreach( string file in onlyFilesNotExist ) {
							conn.ExecuteNonQuery( removeCacheData, account.Login, file, account.Login );
						}
					}
				}
			}

		}

		/// <summary>
		/// A missing file is a no-op; each failed attempt is logged and followed by a 100 ms pause,
		/// and after the last one the method returns without throwing.
		/// </summary>
		private void RemoveFile( string path, int retries ) {
			if( !File.Exists( path ) ) return;
			for( int i = 0; i < retries; i++ ) {
				try {
					File.Delete( path );
					break;
				} catch( Exception e ) {
					SysLog.Error( e, "Failed to remove file: {0}", path );
					Thread.Sleep( 100 );
				}
			}
		}
	}
}

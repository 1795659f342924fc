#region Using Directives

using System;
using System.Collections.Generic;

using DorbeVex.Client.Library.Exceptions;
using DorbeVex.Common;
using DorbeVex.Common.Logging;

#endregion

namespace DorbeVex.SAgent {
	/// <summary>
	/// Inspects the chuck state during an ongoing process, and provides feedback on stability and success, to increment or decrement chuck size.
	/// </summary>
	public class ChunkInspector {
		#region Fields (7) 

		/// <summary>
		/// Sizes run from floor to ceiling in steps of step; failures holds a count per reachable
		/// size.
		/// </summary>
		private readonly int floor;
		private readonly int ceiling;
		private readonly int step;

		private readonly Dictionary<int, int> failures = new Dictionary<int, int>();
		private int successesInRow;
		private int size;

		private ChunkQueue chunkQueue;

		private readonly ILog log = LogManager.GetLog<ChunkInspector>();
		private const int maximumFloorRetries = 10;
		private bool floorChunkFailed;

		#endregion Fields 

		#region Constructors (1) 

		/// <summary>
		/// Initializes a new instance of the <see cref="ChunkInspector"/> class.
		/// </summary>
		/// <param name="floor">The floor.</param>
		/// <param name="ceiling">The ceiling.</param>
		/// <param name="step">The step.</param>
		public ChunkInspector( int floor, int ceiling, int step ) {

			Guard.Against( floor <= 0 ).With<ArgumentException>( "floor needs to be a positive number." );
			Guard.Against( ceiling <= 0 ).With<ArgumentException>( "ceiling needs to be a positive number." );
			Guard.Against( step <= 0 ).With<ArgumentException>( "Step needs to be a positive number." );
			Guard.Against( ceiling <= floor ).With<ArgumentException>( "Floor needs to be smaller than Ceiling." );

			this.floor = floor;
			this.ceiling = ceiling;
			this.step = step;

			// Starts at the smallest size and grows only through repeated success.
			size = floor;

			// Only sizes floor, floor+step, ... up to ceiling get entries; with 10, 50, 15 those
			// are 10, 25, 40.
			for( int i = floor; i <= ceiling; i += step ) {
				failures.Add( i, 0 );
			}
		} 

		#endregion Constructors 

		#region Methods (4) 

		/// <summary>
		/// Informs ChunkInspector that current Chunk Queue size is performing good.
		/// </summary>
		/// <returns>Int. Chunk Queue Size.</returns>
		public int Succeed() {
			// Every fifth success in a row tries to grow by one step, then the run count restarts.
			successesInRow++;

			// A success clears the failure count for the current size.
			failures[ size ] = 0;

			if( log.IsDebugEnabled ) log.Debug( "Chunk Succeeded: {0}: {1}", size, successesInRow );

			if( successesInRow == 5 ) {
				int nextSize = size + step;

				// A size that failed three or more times in a row is not grown into again; a size
				// past ceiling is never used.
				if( nextSize <= ceiling && failures[ nextSize ] < 3 ) {
					size += step;
					if( chunkQueue != null ) chunkQueue.ChunkSize = size;

					if( log.IsInfoEnabled ) log.Info( "Incremented to size: {0}", size );
				}

				successesInRow = 0;

				return 5;
			}

			return successesInRow;
		}

		/// <summary>
		/// Informs ChunkInspector that current Chunk Queue size is performing worse than previously.
		/// </summary>
		/// <returns>Int. Failures counted for the current chunk size.</returns>
		public int Failed() {
			// Each failure drops one step unless at the floor; ten failures in a row at the floor
			// throw and set FloorChunkFailed.
			int retries = ++failures[ size ];
			// A failure ends the run of successes.
			successesInRow = 0;

			if( log.IsDebugEnabled ) log.Debug( "Chunk Failed: {0}: {1}", size, failures[ size ] );

			if( size == floor && retries >= maximumFloorRetries ) {
				FloorChunkFailed = true;
				throw new ConnectionException( string.Format( "Unable to process with {0} size, which is the floor.  Failed {1} times.", size, retries ) );
			} else if( size > floor ) {
				size -= step;
				if( chunkQueue != null ) chunkQueue.ChunkSize = size;

				if( log.IsInfoEnabled ) log.Info( "Decremented to size: {0}", size );
			}

			return retries;
		}

		/// <summary>
		/// Informs ChunkInspector to monitor a particular chunk queue.
		/// </summary>
		/// <param name="chunkQueue">The chunk queue.</param>
		public void Inspect( ChunkQueue chunkQueue ) {

			if( chunkQueue == null ) {
				throw new ArgumentNullException( "chunkQueue can't be null." );
			}

			this.chunkQueue = chunkQueue;
			// The monitored queue takes the current size at once and follows every later change.
			this.chunkQueue.ChunkSize = size;
		} 

		#endregion Methods 

		#region Properties (6) 

		/// <summary>
		/// Gets if floor chunk size failed.
		/// </summary>
		public bool FloorChunkFailed {
			get {
				return floorChunkFailed;
			}
			private set {
				floorChunkFailed = value;
			}
		}

		/// <summary>
		/// Gets the floor chunk size.
		/// </summary>
		public int Floor {
			get {
				return floor;
			}
		}

		/// <summary>
		/// Gets the ceiling chunk size.
		/// </summary>
		public int Ceiling {
			get {
				return ceiling;
			}
		}

		/// <summary>
		/// Gets the step.
		/// </summary>
		public int Step {
			get {
				return step;
			}
		}

		/// <summary>
		/// Gets the currently used chunk size.
		/// </summary>
		public int ChunkSize {
			get {
				return size;
			}
		}

		#endregion Properties 
	}
}

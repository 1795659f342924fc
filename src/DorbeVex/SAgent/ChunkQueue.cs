#region Using Directives

using System;


using DorbeVex.Common;

#endregion

namespace DorbeVex.SAgent {
	/// <summary>
	/// Queue chunks together, for simplyfied batch processing.
	/// </summary>
	public class ChunkQueue {
		#region Fields (3) 

		private int chunkSize;
		/// <summary>
		/// data holds the queued bytes from index 0; size is how many of them are used, and may be
		/// less than data.Length.
		/// </summary>
		private byte[] data;
		private int size;

		#endregion Fields 

		#region Constructors (1) 

		/// <summary>
		/// Initializes a new instance of the <see cref="ChunkQueue"/> class.
		/// </summary>
		/// <param name="chunkSize">Size of the chunk.</param>
		public ChunkQueue( int chunkSize ) {

			Guard.Against( chunkSize <= 0 ).With<ArgumentException>( "ChunkSize must be a positive number." );

			this.chunkSize = chunkSize;
			this.data = new byte[chunkSize];
		} 

		#endregion Constructors 

		#region Methods (4) 

		/// <summary>
		/// Checks the top of the Queue, and returns it without removing it.
		/// </summary>
		/// <returns>byte[]</returns>
		public byte[] Peek() {
			if( Count > 0 ) {
				// Returns a copy of the first chunk; null if less than one full chunk is queued.
				byte[] chunk = new byte[chunkSize];
				Buffer.BlockCopy( data, 0, chunk, 0, chunkSize );
				return chunk;
			}
			return null;
		}

		/// <summary>
		/// Places an array of Bytes on the top of the queue.
		/// </summary>
		/// <param name="bytes">byte[]</param>
		public void Enqueue( byte[] bytes ) {

			if( bytes == null ) {
				throw new ArgumentNullException( "bytes can't be null." );
			}

			Enqueue( bytes, 0, bytes.Length );
		}

		/// <summary>
		/// Enqueues the specified bytes.
		/// </summary>
		/// <param name="bytes">The bytes.</param>
		/// <param name="offset">The offset.</param>
		/// <param name="count">The count.</param>
		public void Enqueue( byte[] bytes, int offset, int count ) {

			if( bytes == null ) throw new ArgumentNullException( "bytes can't be null." );

			if( data.Length - size < count ) {
				// Grows by one chunk, or by count plus a chunk when count exceeds a chunk; e.g.
				// chunkSize 4 and count 10 grows by 14.
				int chunkCap = count > chunkSize ? chunkSize + count : chunkSize;

				int length = data.Length;

				byte[] temp = new byte[length + chunkCap];

				Buffer.BlockCopy( data, 0, temp, 0, length );

				data = temp;
			}

			Buffer.BlockCopy( bytes, offset, data, size, count );

			size += count;
		}

		/// <summary>
		/// Dequeues the data.
		/// Removes chunksize data from queue, and returns it's data.
		/// </summary>
		/// <returns>byte[]</returns>
		public byte[] Dequeue() {
			if( Count > 0 ) {
				byte[] chunk = new byte[chunkSize];
				// The buffer shrinks by one chunk each time, so its spare room shrinks as well.
				byte[] left = new byte[data.Length - chunkSize];

				Buffer.BlockCopy( data, 0, chunk, 0, chunkSize );

				// Move the rest of the bytes to the beginning of the array. 
				Buffer.BlockCopy( data, chunkSize, left, 0, left.Length );
				data = left;

				size = size - chunkSize;

				return chunk;
			}
			return null;
		}
		#endregion Methods 

		#region Properties (4) 

		/// <summary>
		/// Gets the end of the queue that have less bytes, than then size of a chunk.
		/// </summary>
		/// <value>The tail.</value>
		public byte[] Tail {
			get {
				// The bytes past the last full chunk; for size 10 and chunkSize 4 this is the last
				// 2 bytes.
				int tailSize = size % chunkSize;

				if( tailSize > 0 ) {
					byte[] tail = new byte[tailSize];

					Buffer.BlockCopy( data, size - tailSize, tail, 0, tailSize );

					return tail;
				}

				return null;
			}
		}

		/// <summary>
		/// Gets or sets the size of the chunk.
		/// </summary>
		/// <value>The size of the chunk.</value>
		public int ChunkSize {
			get {
				return chunkSize;
			}
			set {

				// A change applies to later Peek, Dequeue, Count and Tail; bytes already queued
				// are not regrouped.
				if( value <= 0 ) {
					throw new ArgumentException( "ChunkSize must be a positive number." );
				}

				chunkSize = value;
			}
		}

		/// <summary>
		/// Gets the queue count.
		/// </summary>
		/// <value>The count.</value>
		public int Count {
			get {
				// Counts only full chunks; a partial tail is left out.
				return size / chunkSize;
			}
		}

		/// <summary>
		/// Gets the size of the queue.
		/// </summary>
		/// <value>The size.</value>
		public int Size {
			get {
				return size;
			}
		}
		#endregion Properties 
	}
}

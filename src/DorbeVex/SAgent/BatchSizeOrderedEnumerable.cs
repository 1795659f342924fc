/*
 * Hands out successive batches of batchSize DataUnits, each sorted by Size, and re-enumerates the
 * source from the current index on every GetNext and HasMoreItems call.
 */
#region Using Directives

using System.Collections.Generic;
using System.Linq;

using SOS.Client.Core.Domain;

#endregion

namespace DorbeVex.SAgent {
	public class BatchSizeOrderedEnumerable {
		private readonly IEnumerable<DataUnit> enumerable;
		private readonly int batchSize;

		private int index;

		public BatchSizeOrderedEnumerable( IEnumerable<DataUnit> enumerable, int batchSize ) {
			this.enumerable = enumerable;
			this.batchSize = batchSize;
		}

		public IEnumerable<DataUnit> GetNext() {
			IEnumerable<DataUnit> batch = enumerable.Skip( index ).Take( batchSize ).OrderBy( du => du.Size );
			// The Skip count was already passed by value, so advancing here does not shift the
			// lazy batch being returned.
			index = index + batchSize;
			return batch;
		}

		public bool HasMoreItems { get { return enumerable.Skip( index ).Any(); } }
	}
}

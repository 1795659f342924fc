/*
 * Collects data units in a queue and groups them into cloud packages bounded by a maximum total
 * size and a maximum file count. Add records each unit and its size. NextPackage returns a package
 * only once either limit is reached, while LastPackage takes whatever remains regardless of the
 * limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOS.Client.Core;
using SOS.Client.Core.Domain;

namespace DorbeVex.SAgent.Transfer
{
    public class OnlineBackupPackageBuilder : ICloudPackageBuilder
    {
        #region Private fields

        private readonly ICloudPackageFactory _factory;
        private readonly Queue<DataUnit> _filesQueue = new Queue<DataUnit>();
        /// <summary>
        /// Sum of the sizes of queued units; it is reduced by the size of each package built.
        /// </summary>
        private long _queueSize;
        private readonly long _maxSinglePackageSize;
        private readonly int _maxSinglePackageFilesCount;

        #endregion

        public OnlineBackupPackageBuilder(ICloudPackageFactory factory, long maxPackageSize, int maxPackageFilesCount)
        {
            Guard.AgainstNull(factory, "factory");
            Guard.AgainstLessOrEqualsZerro(maxPackageSize, "factory");
            Guard.AgainstLessOrEqualsZerro(maxPackageFilesCount, "factory");

            _maxSinglePackageSize = maxPackageSize;
            _maxSinglePackageFilesCount = maxPackageFilesCount;
            _factory = factory;
        }

        public void Add(DataUnit unit)
        {
            Guard.AgainstNull(unit, "unit to package");

            _filesQueue.Enqueue(unit);
            _queueSize += unit.Size;
        }

        public ICloudPackage LastPackage()
        {
            if (_filesQueue.Count == 0)
                return null;

            // Builds from a copy of all queued units before clearing them, ignoring both limits.
            var result = _factory.New(_filesQueue.ToList());

            _filesQueue.Clear();
            _queueSize = 0;

            return result;
        }

        public ICloudPackage NextPackage()
        {
            // Returns null until the queue reaches the size limit or the file-count limit. Since
            // both limits are positive, an empty queue never reaches the Dequeue below.
            if (_queueSize < _maxSinglePackageSize && _filesQueue.Count < _maxSinglePackageFilesCount)
                return null;

            // The first unit is always taken, even if its own size exceeds the limit, so an
            // oversized unit still forms a package.
            var unit = _filesQueue.Dequeue();
            var components = new List<DataUnit> { unit };

            var totalSize = unit.Size;
            var totalCount = components.Count;

            while (_filesQueue.Count > 0)
            {
                var peekedFile = _filesQueue.Peek();
                totalSize += peekedFile.Size;
                totalCount++;

                // Greedy fill in queue order that stops at the first unit that would break a
                // limit. E.g. with a 100-byte, 3-file limit and units 40, 50, 30, the 40 and 50
                // are packed (90) and the 30 stays queued.
                if (totalSize > _maxSinglePackageSize || totalCount > _maxSinglePackageFilesCount)
                    break;

                components.Add(_filesQueue.Dequeue());
            }
            var package = _factory.New(components);
            // Keeps _queueSize in step only while the package's Size equals the sum of its units.
            _queueSize -= package.Size;

            return package;
        }
    }
}

/*
 * Emits one package per queued unit, in insertion order. NextPackage dequeues a single unit or
 * returns null when the queue is empty, and LastPackage wraps every remaining unit in one package.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using SOS.Client.Core;
using SOS.Client.Core.Domain;

namespace DorbeVex.SAgent.Transfer
{
    public class PerFilePackageBuilder : ICloudPackageBuilder
    {
        private readonly ICloudPackageFactory _factory;
        private readonly Queue<DataUnit> _filesQueue = new Queue<DataUnit>();

        public PerFilePackageBuilder([NotNull] ICloudPackageFactory factory)
        {
            Guard.AgainstNull(factory, "factory");

            _factory = factory;
        }

        public void Add([NotNull] DataUnit unit)
        {
            Guard.AgainstNull(unit, "unit to package");

            _filesQueue.Enqueue(unit);
        }

        public ICloudPackage NextPackage()
        {
            if (_filesQueue.Count <= 0)
                return null;

            // Repeated calls drain the queue one unit at a time.
            return _factory.New(new List<DataUnit> { _filesQueue.Dequeue() });
        }

        public ICloudPackage LastPackage()
        {
            // Units NextPackage has not returned go together, regardless of the one-unit limit.
            if (_filesQueue.Count <= 0)
                return null;

            // The list is copied before Clear, so the package keeps its units after the queue is
            // emptied.
            var units = new List<DataUnit>(_filesQueue);
            _filesQueue.Clear();
            return _factory.New(units);
        }
    }
}

/*
 * Tests the upload path. Protect fingerprints files and sends them through Cloud with the real
 * package builder, and the results are checked by decrypting what the shared host stored. Other
 * tests drive ExponentialGrowthBatcher, BytesQueue and CloudStream directly. Some give Cloud a
 * FakeBuilder whose FakePackages get stuck, fail or wait on the pause event. Each test instance
 * gets a newly signed-in account and its own upload folder from the field initializers, and
 * WriteFile seeds its generator with the size, so equal sizes give equal bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CloudServer;
using DorbeVex.Client.Library.Core.Backup;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Exceptions;
using DorbeVex.Common;
using DorbeVex.SAgent.Caching;
using DorbeVex.SAgent.Contracts;
using DorbeVex.SAgent.Transfer;
using SOS.Client.Core.Exceptions;
using SOS.Client.Core.Upload;
using SOS.Client.Core.Domain;
using SOS.Contracts.Infiniscale.UserAccount;
using Xunit;

namespace DorbeVex.SAgent.Tests
{
    public class TransferTests
    {
        private readonly CloudServerHost server = TestEnvironment.Server;
        private readonly Account account = TestEnvironment.SignIn();
        private readonly string folder = TestEnvironment.NewFolder("upload");

        [Fact]
        public void NewFilesArriveWholeAndDecryptToTheirSource()
        {
            // Sizes span an empty file and files below and above the 1024 * 1024 passed to the
            // package builder in Protect, in both text and binary content.
            var files = new[]
            {
                WriteFile("notes.txt", 10 * 1024, true),
                WriteFile("photo.jpg", 300 * 1024, false),
                WriteFile("big.log", 1536 * 1024, true),
                WriteFile("empty.txt", 0, true)
            };

            Assert.True(Protect(files));

            foreach (var file in files)
                Assert.Equal(File.ReadAllBytes(file), StoredContent(file));
        }

        [Fact]
        public void IdenticalContentIsProtectedByHashWithoutNewData()
        {
            var first = WriteFile("first.bin", 200 * 1024, false);
            Assert.True(Protect(new[] { first }));
            // BlobCount counts every file in the host's uploads folder, across all accounts.
            var blobs = BlobCount();

            var copy = Path.Combine(folder, "copy.bin");
            // An exact copy gets the same fingerprint, so protecting it must add no blob yet still
            // store content that reads back equal.
            File.Copy(first, copy);
            Assert.True(Protect(new[] { copy }));

            Assert.Equal(blobs, BlobCount());
            Assert.Equal(File.ReadAllBytes(first), StoredContent(copy));
        }

        [Fact]
        public void UploadResumesAfterAPositionWarning()
        {
            var file = WriteFile("resumed.bin", 700 * 1024, false);
            // The host is set to answer the next upload with a position warning, after which the
            // upload must continue to a whole file.
            server.Uploads.WarnOnNextUpload();

            Assert.True(Protect(new[] { file }));

            Assert.Equal(File.ReadAllBytes(file), StoredContent(file));
        }

        [Fact]
        public void BatcherGrowsAfterFiveSuccessesShrinksOnFailureAndGivesUpAtTheFloor()
        {
            // The packet size starts at 128 KB with a 32 KB floor and a factor of 2.
            var batcher = new ExponentialGrowthBatcher(1024 * 1024, 32 * 1024, 128 * 1024, 2);
            for (var i = 0; i < 4; i++)
                batcher.Succeed();
            // Four successes leave the size unchanged; the fifth doubles it to 256 KB.
            Assert.Equal(128 * 1024, batcher.PacketSize);
            batcher.Succeed();
            Assert.Equal(256 * 1024, batcher.PacketSize);

            batcher.Failed();
            Assert.Equal(128 * 1024, batcher.PacketSize);
            // Two more failures take it from 128 to 64 and then to 32 KB, the floor.
            batcher.Failed();
            batcher.Failed();
            Assert.Equal(32 * 1024, batcher.PacketSize);
            // At the floor the size cannot shrink, and Batcher.FailesFatal further failures end
            // with LowBandwidthConnectionException.
            Assert.Throws<LowBandwidthConnectionException>(() =>
            {
                for (var i = 0; i < Batcher.FailesFatal; i++)
                    batcher.Failed();
            });
        }

        [Fact]
        public void BytesQueueHandsOutWholePacketsInOrder()
        {
            var queue = new BytesQueue(4);
            queue.Enqueue(new byte[] { 1, 2, 3 }, 0, 3);
            // Only bytes 5, 6 and 7 are taken from this array (offset 1, count 3), so the queue
            // holds 1, 2, 3, 5, 6, 7.
            queue.Enqueue(new byte[] { 4, 5, 6, 7 }, 1, 3);

            // With six bytes queued, a seven-byte peek returns null instead of a short packet.
            Assert.Null(queue.Peek(7));
            Assert.Equal(new byte[] { 1, 2, 3, 5 }, queue.Peek(4));
            queue.Dequeue(4);
            Assert.Equal(new byte[] { 6, 7 }, queue.PeekAll());
            // After the four-byte dequeue, the two bytes left make one packet of size 2.
            Assert.Equal(1, queue.PacketsCount(2));
        }

        [Fact]
        public void StreamRefusesAnAnswerWhoseCrcDiffers()
        {
            // WrongCrcChannel reports the right length but a fixed CRC string, so the check
            // CloudStream makes on the answer fails.
            var channel = new WrongCrcChannel();
            var stream = new CloudStream(channel, TestEnvironment.NewSession(account, BackupType.FileAndFolder), "http://127.0.0.1/", CancellationToken.None, new ManualResetEventSlim(true));

            Assert.Throws<CheckSumMismatchException>(() => stream.Write(new byte[200 * 1024], 0, 200 * 1024));
        }

        [Fact]
        public void StreamSendsTheRestOfATailTheServerTookOnlyPartOf()
        {
            var channel = new PartialChannel();
            var data = new byte[1000];
            // Seeded random bytes make a failure reproducible.
            new Random(1).NextBytes(data);

            using (var stream = new CloudStream(channel, TestEnvironment.NewSession(account, BackupType.FileAndFolder), "http://127.0.0.1/", CancellationToken.None, new ManualResetEventSlim(true)))
                stream.Write(data, 0, data.Length);

            // Stored must equal the data exactly, with no gap or repeated bytes after the partial
            // store.
            Assert.Equal(data, channel.Stored.ToArray());
        }

        [Fact]
        public void AStuckUploadThatFailsLeavesTheNextStuckUploadToBeWaitedFor()
        {
            // Both of the first packages are stuck: the first fails after a second, and the second
            // returns only once the pause event has been reset and then set again.
            var failing = new FakePackage(true, (call, cancel, pause) => { Thread.Sleep(1000); throw new InvalidOperationException("The upload broke."); });
            var queued = new FakePackage(true, (call, cancel, pause) => { while (pause.IsSet) Thread.Sleep(10); pause.Wait(cancel); });
            var cloud = FakeCloud(failing, queued, new FakePackage(false, (call, cancel, pause) => { }));

            // Finished on the queued package shows the pause was released after the failure rather
            // than left waiting.
            cloud.ProtectAndWaitForPendingUploads(Fingerprints(3));

            Assert.True(queued.Finished);
        }

        [Fact]
        public void APackageRetriedAfterAStuckUploadIsUploadedOnce()
        {
            // Config.Instance is shared, so the wait is set to zero only for this test and
            // restored in finally.
            var waitMinutes = Config.Instance.MaxFailOverWaitForInactiveServerMin;
            Config.Instance.MaxFailOverWaitForInactiveServerMin = 0;
            try
            {
                // The first call blocks until cancelled and then throws; any later call returns at
                // once.
                var stuck = new FakePackage(true, (call, cancel, pause) => { if (call == 1) { cancel.WaitHandle.WaitOne(); cancel.ThrowIfCancellationRequested(); } });
                var cloud = FakeCloud(stuck, new FakePackage(false, (call, cancel, pause) => { }));

                cloud.ProtectAndWaitForPendingUploads(Fingerprints(2));
                // Waiting again lets any retry finish before the calls are counted.
                cloud.WaitForPendingUploads();

                // Two calls: the cancelled upload and exactly one retry.
                Assert.Equal(2, stuck.Calls);
            }
            finally
            {
                Config.Instance.MaxFailOverWaitForInactiveServerMin = waitMinutes;
            }
        }

        /// <summary>
        /// The new account's ThreadsCount equals the number of packages, so all of them can be
        /// uploading at once.
        /// </summary>
        private Cloud FakeCloud(params FakePackage[] packages)
        {
            var session = TestEnvironment.NewSession(TestEnvironment.SignIn(new UserAccountInfo { ThreadsCount = packages.Length }), BackupType.FileAndFolder);
            return new Cloud(session, session.BackupServer, Cache.Empty, new FakeBuilder(packages));
        }

        private List<Fingerprint> Fingerprints(int count)
        {
            var session = TestEnvironment.NewSession(account, BackupType.FileAndFolder);
            // Sizes 1001, 1002 and so on give each file different bytes and so a different
            // fingerprint.
            return Enumerable.Range(1, count).Select(i => session.FingerprintCalculator.Compute(new BackupsetFile(WriteFile("f" + i + ".bin", 1000 + i, false)))).ToList();
        }

        private bool Protect(IEnumerable<string> paths)
        {
            return Protect(account, paths);
        }

        /// <summary>
        /// Backs the files up as the account, the way a files-and-folders backup uploads them.
        /// </summary>
        internal static bool Protect(Account account, IEnumerable<string> paths)
        {
            var session = TestEnvironment.NewSession(account, BackupType.FileAndFolder);
            var units = paths.Select(p => (DataUnit)new BackupsetFile(p)).ToList();
            foreach (var unit in units)
                unit.Fingerprint = session.FingerprintCalculator.Compute(unit);
            var cloud = new Cloud(session, session.BackupServer, Cache.Empty,
                new OnlineBackupPackageBuilder(new CloudPackageFactory(session, session.BackupServer), 1024 * 1024, 100));
            // Answers the result of ProtectAndWaitForPendingUploads, so callers can assert that
            // the whole upload succeeded.
            return cloud.ProtectAndWaitForPendingUploads(units.Select(u => u.Fingerprint).ToList());
        }

        private byte[] StoredContent(string path)
        {
            return TestEnvironment.StoredContent(account, path);
        }

        private int BlobCount()
        {
            // Counts all files in the uploads folder, so it shows whether a protect call added new
            // stored data.
            return Directory.GetFiles(server.Files.UploadsFolder, "*", SearchOption.AllDirectories).Length;
        }

        private string WriteFile(string name, int size, bool text)
        {
            var path = Path.Combine(folder, name);
            var random = new Random(size);
            var bytes = new byte[size];
            // Text files hold only the letters a to z.
            if (text)
                for (var i = 0; i < size; i++)
                    bytes[i] = (byte)('a' + random.Next(26));
            else
                random.NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        private sealed class PartialChannel : ITransferChannel
        {
            public readonly List<byte> Stored = new List<byte>();
            private bool warned;

            public string Name => "package";

            public bool IsValid => true;

            public Position GetPosition() => new Position(Stored.Count, CRC32.Calc(Stored.ToArray()));

            /// <summary>
            /// Offset is ignored; the list grows only by what each call adds.
            /// </summary>
            public Position Transfer(byte[] bytes, long offset, bool isLast)
            {
                if (warned)
                {
                    Stored.AddRange(bytes);
                    return GetPosition();
                }
                // The first chunk is stored only in half and answered with a warning.
                warned = true;
                Stored.AddRange(bytes.Take(bytes.Length / 2));
                throw new RestransferWarningException("Only part of the chunk was stored.");
            }
        }

        /// <summary>
        /// Calls is raised with Interlocked, so each upload gets its own call number even when
        /// uploads overlap. Finished is set only when the delegate returns without throwing.
        /// </summary>
        private sealed class FakePackage : ICloudPackage
        {
            private readonly Action<int, CancellationToken, ManualResetEventSlim> upload;
            public int Calls;
            public bool Finished;

            public FakePackage(bool isStuck, Action<int, CancellationToken, ManualResetEventSlim> upload)
            {
                IsStuck = isStuck;
                this.upload = upload;
            }

            public bool IsStuck { get; }

            public long Size => 0;

            public IEnumerable<DataUnit> Files => new DataUnit[0];

            public void Upload(SOS.Client.Core.Secure.IEncKey encKey, CancellationToken forceCancel, ManualResetEventSlim uploadPauseEvent)
            {
                upload(Interlocked.Increment(ref Calls), forceCancel, uploadPauseEvent);
                Finished = true;
            }
        }

        /// <summary>
        /// Add ignores units; NextPackage hands out the given packages in order and then null, and
        /// LastPackage is always null.
        /// </summary>
        private sealed class FakeBuilder : ICloudPackageBuilder
        {
            private readonly Queue<ICloudPackage> packages;

            public FakeBuilder(IEnumerable<ICloudPackage> packages)
            {
                this.packages = new Queue<ICloudPackage>(packages);
            }

            public void Add(DataUnit unit)
            {
            }

            public ICloudPackage NextPackage() => packages.Count > 0 ? packages.Dequeue() : null;

            public ICloudPackage LastPackage() => null;
        }

        private sealed class WrongCrcChannel : ITransferChannel
        {
            private long stored;

            public string Name => "package";

            public bool IsValid => true;

            public Position GetPosition() => new Position(stored, "00000000");

            public Position Transfer(byte[] bytes, long offset, bool isLast)
            {
                // The stored length follows each write, so only the CRC in the answer is wrong.
                stored = offset + bytes.Length;
                return new Position(stored, "00000000");
            }
        }
    }
}

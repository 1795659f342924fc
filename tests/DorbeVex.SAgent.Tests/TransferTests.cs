using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using CloudServer;
using DorbeVex.Client.Library.Core.Backup;
using DorbeVex.Client.Library.Core.User;
using DorbeVex.Client.Library.Exceptions;
using DorbeVex.SAgent.Caching;
using DorbeVex.SAgent.Contracts;
using DorbeVex.SAgent.Transfer;
using SOS.Client.Core.Exceptions;
using SOS.Client.Core.Upload;
using SOS.Client.Core.Domain;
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
            var blobs = BlobCount();

            var copy = Path.Combine(folder, "copy.bin");
            File.Copy(first, copy);
            Assert.True(Protect(new[] { copy }));

            Assert.Equal(blobs, BlobCount());
            Assert.Equal(File.ReadAllBytes(first), StoredContent(copy));
        }

        [Fact]
        public void UploadResumesAfterAPositionWarning()
        {
            var file = WriteFile("resumed.bin", 700 * 1024, false);
            server.Uploads.WarnOnNextUpload();

            Assert.True(Protect(new[] { file }));

            Assert.Equal(File.ReadAllBytes(file), StoredContent(file));
        }

        [Fact]
        public void BatcherGrowsAfterFiveSuccessesShrinksOnFailureAndGivesUpAtTheFloor()
        {
            var batcher = new ExponentialGrowthBatcher(1024 * 1024, 32 * 1024, 128 * 1024, 2);
            for (var i = 0; i < 4; i++)
                batcher.Succeed();
            Assert.Equal(128 * 1024, batcher.PacketSize);
            batcher.Succeed();
            Assert.Equal(256 * 1024, batcher.PacketSize);

            batcher.Failed();
            Assert.Equal(128 * 1024, batcher.PacketSize);
            batcher.Failed();
            batcher.Failed();
            Assert.Equal(32 * 1024, batcher.PacketSize);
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
            queue.Enqueue(new byte[] { 4, 5, 6, 7 }, 1, 3);

            Assert.Null(queue.Peek(7));
            Assert.Equal(new byte[] { 1, 2, 3, 5 }, queue.Peek(4));
            queue.Dequeue(4);
            Assert.Equal(new byte[] { 6, 7 }, queue.PeekAll());
            Assert.Equal(1, queue.PacketsCount(2));
        }

        [Fact]
        public void StreamRefusesAnAnswerWhoseCrcDiffers()
        {
            var channel = new WrongCrcChannel();
            var stream = new CloudStream(channel, TestEnvironment.NewSession(account, BackupType.FileAndFolder), "http://127.0.0.1/", CancellationToken.None, new ManualResetEventSlim(true));

            Assert.Throws<CheckSumMismatchException>(() => stream.Write(new byte[200 * 1024], 0, 200 * 1024));
        }

        private bool Protect(IEnumerable<string> paths)
        {
            var session = TestEnvironment.NewSession(account, BackupType.FileAndFolder);
            var units = paths.Select(p => (DataUnit)new BackupsetFile(p)).ToList();
            foreach (var unit in units)
                unit.Fingerprint = session.FingerprintCalculator.Compute(unit);
            var cloud = new Cloud(session, session.BackupServer, Cache.Empty,
                new OnlineBackupPackageBuilder(new CloudPackageFactory(session, session.BackupServer), 1024 * 1024, 100));
            return cloud.ProtectAndWaitForPendingUploads(units.Select(u => u.Fingerprint).ToList());
        }

        private byte[] StoredContent(string path)
        {
            return TestEnvironment.StoredContent(account, path);
        }

        private int BlobCount()
        {
            return Directory.GetFiles(server.Files.UploadsFolder, "*", SearchOption.AllDirectories).Length;
        }

        private string WriteFile(string name, int size, bool text)
        {
            var path = Path.Combine(folder, name);
            var random = new Random(size);
            var bytes = new byte[size];
            if (text)
                for (var i = 0; i < size; i++)
                    bytes[i] = (byte)('a' + random.Next(26));
            else
                random.NextBytes(bytes);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        private sealed class WrongCrcChannel : ITransferChannel
        {
            private long stored;

            public string Name => "package";

            public bool IsValid => true;

            public Position GetPosition() => new Position(stored, "00000000");

            public Position Transfer(byte[] bytes, long offset, bool isLast)
            {
                stored = offset + bytes.Length;
                return new Position(stored, "00000000");
            }
        }
    }
}

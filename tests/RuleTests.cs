/*
 * Checks rules that need no output file. These are how volume and pan reach the device buffer,
 * where notification positions fall, how LinkedListStream hands back queued bytes, and which
 * formats and window handles players and recorders refuse. It also checks how both notification
 * managers add a position, call back and remove it. BufferView subclasses DSStreamPlayer only to
 * reach its SoundBuffer. The manager theory runs the same steps on a new
 * DedicatedThreadNotificationManager and on the shared ThreadPoolNotificationManager.Instance, so
 * counts are compared with the count found at the start.
 */
using System;
using System.Linq;
using System.Threading;
using SlimDX.DirectSound;
using SlimDirectSoundAudio;
using Xunit;

namespace SlimDirectSoundAudio.Tests
{
    public class RuleTests
    {
        static readonly PCMWaveFormat Format = DeviceTests.Format;

        /// <summary>
        /// Shows the device buffer that the player's volume and pan reach.
        /// </summary>
        class BufferView : DSStreamPlayer
        {
            public BufferView() : base(Format, 2, DeviceTests.Block) { }
            public SoundBuffer Buffer { get { return SoundBuffer; } }
        }

        public RuleTests()
        {
            DSPlayer.WindowHandle = System.Diagnostics.Process.GetCurrentProcess().Handle;
        }

        [Fact]
        public void VolumeAndPanReachTheDeviceBufferInHundredthsOfADecibel()
        {
            using (BufferView player = new BufferView())
            {
                player.Volume = 0.5;
                // Half volume must arrive as -752 hundredths of a decibel; the same amount
                // reappears below as the pan.
                Assert.Equal(-752, player.Buffer.Volume);

                player.SetLeftRightVolume(0.5, 1);
                // The louder channel sets the volume, here full, so 0. The quieter left channel
                // becomes a pan of 752 toward the right, the same amount that half volume gave
                // above.
                Assert.Equal(0, player.Buffer.Volume);
                Assert.Equal(752, player.Buffer.Pan);

                player.SetLeftRightVolume(1, 0.5);
                // Mirrored: with the right channel at half, the pan is negative, toward the left.
                Assert.Equal(-752, player.Buffer.Pan);
            }
        }

        [Fact]
        public void NotificationPositionsSitAtTheLastByteOfBlocksOfWholeFrames()
        {
            using (DedicatedThreadNotificationManager manager = new DedicatedThreadNotificationManager())
            {
                // 50.1 ms at 8000 Hz is 400.8 frames: the block takes 400 of 2 bytes.
                NotificationPositionCollection positions = new NotificationPositionCollection(
                    Format, 3, TimeSpan.FromMilliseconds(50.1), manager, pos => { });
                // 400 frames of 2 bytes.
                Assert.Equal(800, positions.GetBufferSizeInBytes());
                // Each position is the last byte of its block: 800 - 1, 1600 - 1 and 2400 - 1.
                Assert.Equal(new[] { 799, 1599, 2399 }, positions.NotificationPositions.Select(p => p.Offset));
                // Each of the three positions must be registered with the manager.
                Assert.Equal(3, manager.Count());

                // 801 bytes is 400.5 frames of 2 bytes, and the collection must refuse it.
                Assert.Throws<Exception>(() => new NotificationPositionCollection(Format, 1, 801, manager, pos => { }));
            }
        }

        [Fact]
        public void LinkedListStreamReadsAndPeeksAcrossNodesAndSplitsANode()
        {
            LinkedListStream stream = new LinkedListStream();
            byte[] first = { 1, 2, 3 };
            stream.Write(first);
            stream.Write(new byte[] { 9, 4, 5, 6 }, 1, 3);
            // The change must not show in the stream: the peek below still finds 1.
            first[0] = 7;

            byte[] peeked = new byte[5];
            // Peek must leave the bytes queued: Length is still 6 afterwards.
            Assert.Equal(5, stream.Peek(peeked));
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, peeked);
            Assert.Equal(6, stream.Length);

            byte[] read = new byte[4];
            // Reading 4 bytes takes all of the first node and 1 byte of the second, so 5 and 6
            // must stay queued.
            Assert.Equal(4, stream.Read(read));
            Assert.Equal(new byte[] { 1, 2, 3, 4 }, read);

            byte[] rest = new byte[4];
            // Only 2 bytes are left, so the read returns 2 and leaves the rest of the array
            // untouched.
            Assert.Equal(2, stream.Read(rest, 0, 4));
            Assert.Equal(new byte[] { 5, 6, 0, 0 }, rest);
            Assert.Equal(0, stream.Length);
        }

        [Fact]
        public void PlayersAndRecordersRefuseAn8BitFormatAndPlayersAZeroWindowHandle()
        {
            PCMWaveFormat eightBit = new PCMWaveFormat(8000, 8, 1);
            Assert.Throws<Exception>(() => new DSStreamPlayer(eightBit, 2, DeviceTests.Block));
            Assert.Throws<Exception>(() => new DSRecorder(eightBit, 2, DeviceTests.Block));

            // Each test class's constructor sets the handle again, so the zero handle does not
            // carry into later tests.
            DSPlayer.WindowHandle = IntPtr.Zero;
            Exception refused = Assert.Throws<Exception>(() => new DSStreamPlayer(Format, 2, DeviceTests.Block));
            Assert.Equal("WindowHandle is 0", refused.Message);
        }
    }

    public class NotificationManagerTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void ManagerCallsBackASetEventUntilItsPositionIsRemoved(bool dedicatedThread)
        {
            // Instance is shared by the whole process, so its count is taken before the test.
            INotificationManager manager = dedicatedThread ? new DedicatedThreadNotificationManager() : (INotificationManager)ThreadPoolNotificationManager.Instance;
            int before = manager.Count();
            NotificationPosition position = new NotificationPosition() { Offset = 7, Event = new AutoResetEvent(false) };
            NotificationPosition called = null;
            AutoResetEvent calledBack = new AutoResetEvent(false);
            manager.AddNotification(position, pos => { called = pos; calledBack.Set(); });
            Assert.Equal(before + 1, manager.Count());

            position.Event.Set();
            Assert.True(calledBack.WaitOne(2000));
            Assert.Same(position, called);

            // This rejects, in turn, a position already registered, a null callback, and a
            // position with no Event.
            Assert.Throws<Exception>(() => manager.AddNotification(position, pos => { }));
            Assert.Throws<Exception>(() => manager.AddNotification(new NotificationPosition() { Event = new AutoResetEvent(false) }, null));
            Assert.Throws<Exception>(() => manager.AddNotification(new NotificationPosition(), pos => { }));

            manager.RemoveNotification(position);
            Assert.Equal(before, manager.Count());
            position.Event.Set();
            // After removal, setting the event must give no callback within 300 ms; the
            // thread-pool manager also ignores a late signal whose position is no longer in its
            // table.
            Assert.False(calledBack.WaitOne(300));
            Assert.Throws<Exception>(() => manager.RemoveNotification(position));
        }

        [Fact]
        public void DedicatedThreadManagerRefusesThe64thNotification()
        {
            using (DedicatedThreadNotificationManager manager = new DedicatedThreadNotificationManager())
            {
                // 63 positions must be accepted; the 64th must throw and leave the count at 63.
                for (int i = 0; i < 63; i++)
                {
                    manager.AddNotification(new NotificationPosition() { Offset = i, Event = new AutoResetEvent(false) }, pos => { });
                }
                Assert.Throws<Exception>(() => manager.AddNotification(new NotificationPosition() { Offset = 63, Event = new AutoResetEvent(false) }, pos => { }));
                Assert.Equal(63, manager.Count());
            }
        }
    }
}

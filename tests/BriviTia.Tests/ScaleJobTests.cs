/*
 * Runs CydaLinManager against a ScaleDevice answering on the device end of a socat pair, covering
 * connect, polling, on-demand reads, zeroing, reset and calibration. Each ScaleRig waits through
 * the Reset reply and the manager's 5 s pause before the test begins, and records every
 * PropertyChanged name and each Status passed through. Readings are set on the device in grams and
 * come back on Scale.Weight in kilograms. Up to eight tests run at once, each with its own socat
 * pair.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using ScaleStandIn;
using Xunit;

[assembly: CollectionBehavior(MaxParallelThreads = 8)]

namespace BriviTia.Tests
{
    /// <summary>
    /// CydaLinManager with polling on, against the scale stand-in; connected means the Reset reply
    /// and its 5 s wait are behind it and the scale reads Online.
    /// </summary>
    public sealed class ScaleRig : IDisposable
    {
        public PtyPair Pty { get; } = new PtyPair();
        public ScaleDevice Device { get; }
        public CydaLinManager Manager { get; }
        /// <summary>
        /// Concurrent queues, because PropertyChanged can be raised off the test thread while the
        /// test reads them.
        /// </summary>
        public ConcurrentQueue<Business.Scale.ScaleStatus> Statuses { get; } = new ConcurrentQueue<Business.Scale.ScaleStatus>();
        public ConcurrentQueue<string> Changes { get; } = new ConcurrentQueue<string>();

        public ScaleRig(int grams, bool polling = true)
        {
            Device = new ScaleDevice(Pty.Device, grams);
            Manager = new CydaLinManager(Pty.App, polling);
            Manager.CurrentScale.PropertyChanged += (sender, e) =>
            {
                Changes.Enqueue(e.PropertyName);
                // The status is read from the sender as the event fires, so a short-lived state
                // such as SettingZero stays in the queue after it has passed.
                if (e.PropertyName == "Status") Statuses.Enqueue(((Business.Scale)sender).Status);
            };
            // Reseting must show within 2 s, then Online within 8 s, which leaves room for the 5 s
            // pause after the Reset reply.
            Assert.True(Wait.Until(() => Manager.CurrentScale.Status == Business.Scale.ScaleStatus.Reseting, 2000));
            Assert.True(Wait.Until(() => Manager.CurrentScale.Status == Business.Scale.ScaleStatus.Online, 8000));
        }

        public void Dispose()
        {
            Manager.CloseListner();
            Device.Dispose();
            Pty.Dispose();
        }
    }

    public class ConnectTests
    {
        [Fact]
        public void Connect_ResetsThenPollsTheReading()
        {
            using (var rig = new ScaleRig(1250))
            {
                var scale = rig.Manager.CurrentScale;
                // 1250 grams reads as 1.25; with no tare, DisplayWeight equals Weight.
                Assert.Equal(1.25, scale.Weight);
                Assert.Equal(1.25, scale.DisplayWeight);
                Assert.Contains("Weight", rig.Changes);

                rig.Device.SetReading(2000);
                Assert.True(Wait.Until(() => scale.Weight == 2.0, 2000));
            }
        }

        [Fact]
        public void Connect_ToMissingPort_FailsConnection()
        {
            // No rig is needed: opening a missing port fails inside the constructor, so the status
            // is already ConnectionFailed when it returns.
            var manager = new CydaLinManager("/dev/no-such-port", true);
            Assert.Equal(Business.Scale.ScaleStatus.ConnectionFailed, manager.CurrentScale.Status);
        }
    }

    public class GetWeightTests
    {
        [Fact]
        public void GetWeight_OnDemand_ShowsNewReading()
        {
            using (var rig = new ScaleRig(1250, polling: false))
            {
                rig.Device.SetReading(800);
                // With polling off, the device's new reading of 800 is not seen until GetWeight
                // asks for it, then shows as 0.8.
                Assert.Equal(1.25, rig.Manager.CurrentScale.Weight);
                rig.Manager.GetWeight();
                Assert.True(Wait.Until(() => rig.Manager.CurrentScale.Weight == 0.8, 2000));
            }
        }
    }

    public class SetZeroTests
    {
        [Fact]
        public void SetZero_ZeroesTheScale()
        {
            using (var rig = new ScaleRig(1250))
            {
                rig.Manager.SetZero();
                Assert.True(Wait.Until(() => rig.Manager.CurrentScale.Weight == 0, 2000));
                Assert.Contains(Business.Scale.ScaleStatus.SettingZero, rig.Statuses);
                // The device keeps the raw reading at the moment of zeroing, 1250, as its zero
                // point, so the later on-demand read still comes back as 0.
                Assert.Equal(1250, rig.Device.ZeroPoint);

                rig.Manager.GetWeight();
                Thread.Sleep(300);
                Assert.Equal(0, rig.Manager.CurrentScale.Weight);
            }
        }
    }

    public class ResetTests
    {
        [Fact]
        public void Reset_ResetsThenPollsAgain()
        {
            using (var rig = new ScaleRig(1250))
            {
                // The reset is proven by the Reseting state and by a new reading, 300 grams as
                // 0.3, arriving once polling resumes after the pause.
                rig.Manager.Reset();
                Assert.True(Wait.Until(() => rig.Manager.CurrentScale.Status == Business.Scale.ScaleStatus.Reseting, 2000));
                rig.Device.SetReading(300);
                Assert.True(Wait.Until(() => rig.Manager.CurrentScale.Weight == 0.3, 8000));
                Assert.Equal(Business.Scale.ScaleStatus.Online, rig.Manager.CurrentScale.Status);
            }
        }
    }

    public class CalibrateTests
    {
        [Theory]
        [InlineData(500, Business.Scale.ScaleStatus.CalibrationSucceeded)]
        [InlineData(0, Business.Scale.ScaleStatus.CalibrationFailed)]
        public void Calibrate_IsDecidedByTheReferenceReading_ThenResets(int reference, Business.Scale.ScaleStatus outcome)
        {
            using (var rig = new ScaleRig(1250))
            {
                var scale = rig.Manager.CurrentScale;
                rig.Manager.Calibrate();
                Assert.True(Wait.Until(() => scale.Status == Business.Scale.ScaleStatus.CalibrationAwaitingReferenceWeight, 2000));

                rig.Device.SetReading(reference);
                Assert.True(Wait.Until(() => scale.Status == outcome, 2000));
                Assert.True(Wait.Until(() => scale.Status == Business.Scale.ScaleStatus.Reseting, 7000));
                Assert.True(Wait.Until(() => scale.Status == Business.Scale.ScaleStatus.Online, 8000));
                Assert.Equal(reference / 1000.0, scale.Weight);
            }
        }
    }
}

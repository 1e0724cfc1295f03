using System.Collections.Generic;
using Xunit;

// The Peak.Can.Basic stand-in keeps its channel and nodes in static state, so every CANLib test
// stays in this one class, whose tests xunit runs one after another.
public class CANLibTests
{
    /// <summary>
    /// Requests to this node go to 0x605, and its replies come from 0x585.
    /// </summary>
    private const uint Node = 5;

    [Fact]
    public void InitializeOpensTheChannelOnceUntilDisposed()
    {
        using (var can = new CANLib.CANLib())
        {
            Assert.True(can.Initialize());
            // The channel is already open on this instance, so a second Initialize fails.
            Assert.False(can.Initialize());
        }

        using (var other = new CANLib.CANLib())
        {
            // The result here is not checked; with 0x01 given to Initialize, the test expects no
            // open channel, so WriteMessage returns false.
            other.Initialize(0x01);
            Assert.False(other.WriteMessage(0x600 + Node, new byte[8]));
        }

        // This succeeds only because both earlier instances released the channel when disposed.
        using (var again = new CANLib.CANLib())
            Assert.True(again.Initialize());
    }

    [Fact]
    public void SDOValueWrittenReadsBack()
    {
        using (var can = new CANLib.CANLib())
        {
            Assert.True(can.Initialize());
            // As a short, -300 is 0xFED4, sent low byte first as D4 FE; the node stores and
            // returns those two bytes, so they decode back to -300.
            Assert.True(can.SendSDOData(Node, 0x6040, 0, -300));

            Assert.True(can.GetSDOData(Node, 0x6040, 0, out short data));
            Assert.Equal(-300, data);
        }
    }

    [Fact]
    public void GetSDODataRejectsReplyForOtherIndexOrSubIndex()
    {
        using (var can = new CANLib.CANLib())
        {
            Assert.True(can.Initialize());
            Assert.True(can.SendSDOData(Node, 0x2000, 0, 7));

            // Only the low bits go into the request, so the node echoes 0x2000 / 0.
            Assert.False(can.GetSDOData(Node, 0x12000, 0, out short data));
            // A rejected reply leaves data at 0, not the node's stored 7.
            Assert.Equal(0, data);
            Assert.False(can.GetSDOData(Node, 0x2000, 0x100, out data));
            Assert.Equal(0, data);
        }
    }

    [Fact]
    public void RawFrameGetsTheNodesAnswer()
    {
        using (var can = new CANLib.CANLib())
        {
            Assert.True(can.Initialize());
            int sent = 0;
            can.CANCommEvent += (sender, e) => sent += ((CANLib.CANLib.CANCommEventArgs)e).txByte ? 1 : 0;

            // The request writes 0x1234 to index 0x3000, sub-index 1, and the two trailing bytes
            // exceed one frame.
            byte[] request = { 0x2B, 0x00, 0x30, 0x01, 0x34, 0x12, 0x00, 0x00, 0xAA, 0xBB };
            Assert.True(can.WriteMessage(0x600 + Node, request));
            // Only eight bytes go out, so the extra 0xAA and 0xBB are dropped.
            Assert.Equal(8, sent);

            Assert.True(can.ReadMessage(out byte[] answer));
            Assert.Equal(new byte[] { 0x60, 0x00, 0x30, 0x01, 0, 0, 0, 0 }, answer);
            // The queue held that single answer, so a second read finds it empty and yields null.
            Assert.False(can.ReadMessage(out answer));
            Assert.Null(answer);
        }
    }

    [Fact]
    public void FilterOnOtherIDHidesSDOReplies()
    {
        using (var can = new CANLib.CANLib())
        {
            Assert.True(can.Initialize());
            // Only 0x586 passes, so node 5's replies on 0x585 are dropped, and both the write and
            // the read report failure for lack of an answer.
            can.FilterMessageID(0x580 + (int)Node + 1);

            Assert.False(can.SendSDOData(Node, 0x6040, 0, 1));
            Assert.False(can.GetSDOData(Node, 0x6040, 0, out short data));
        }
    }

    [Fact]
    public void CANCommEventReportsDirectionOfBytes()
    {
        using (var can = new CANLib.CANLib())
        {
            Assert.True(can.Initialize());
            var sent = new List<byte>();
            var received = new List<byte>();
            can.CANCommEvent += (sender, e) =>
            {
                var args = (CANLib.CANLib.CANCommEventArgs)e;
                (args.txByte ? sent : received).Add(args.commByte);
            };

            Assert.True(can.SendSDOData(Node, 0x4000, 2, 0x0102));

            // Command 0x2B, index 0x4000 low byte first, sub-index 2, then 0x0102 as 02 01 and two
            // padding zeros.
            Assert.Equal(new byte[] { 0x2B, 0x00, 0x40, 0x02, 0x02, 0x01, 0, 0 }, sent);
            Assert.Equal(new byte[] { 0x60, 0x00, 0x40, 0x02, 0, 0, 0, 0 }, received);

            sent.Clear();
            Assert.True(can.GetSDOData(Node, 0x4000, 2, out short data));
            // A read request carries command 0x40 and no value bytes.
            Assert.Equal(new byte[] { 0x40, 0x00, 0x40, 0x02, 0, 0, 0, 0 }, sent);
        }
    }
}

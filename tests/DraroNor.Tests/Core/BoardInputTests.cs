/*
 * Checks the input path from board to controller. SimulatorInput and PointerInput raise InkEvents
 * into BoardController.Handle. HidBoardInput decodes raw packets with BoardPacketDecoder, applies
 * each board's BoardCalibration, and raises InkEvents and RawTouch. BoardCalibration.Fit derives a
 * calibration from pairs of touched and raw points.
 */
using DraroNor.Core;
using DraroNor.Core.Input;
using DraroNor.Core.Protocol;

namespace DraroNor.Tests.Core;

public class BoardInputTests
{
    [Fact]
    public void SimulatedBoardDrawsThroughTheControllerAsTheAppRoutesIt()
    {
        using var d = new TempData();
        var c = new BoardController(new AppSettings { DualMode = false }, new ButtonMap());
        var sim = new SimulatorInput();
        var ptr = new PointerInput();
        sim.Event += c.Handle;
        ptr.Event += c.Handle;
        sim.TouchDown(1, 0.1, 0.2);
        sim.TouchMove(1, 0.3, 0.2);
        sim.TouchUp(1, 0.5, 0.2);
        ptr.Down(1, 0.1, 0.6); ptr.Move(1, 0.3, 0.6); ptr.Up(1, 0.5, 0.6);
        // The New button adds a second page to Board1.
        sim.Button(1, HardwareButtons.New);
        var ink = c.Note.Board1[0].Strokes.ToList();
        Assert.Equal(2, ink.Count);
        Assert.Equal(0.1, ink[0].Points[0].X, 3);
        // X values come through unchanged: the first stroke runs from 0.1 to 0.5.
        Assert.Equal(0.5, ink[0].Points[^1].X, 3);
        Assert.Equal(2, c.Note.Board1.Count);
    }

    [Fact]
    public void HidPacketsBecomeCalibratedEventsWithHandSize()
    {
        var hid = new HidBoardInput();
        var got = new List<InkEvent>();
        var raw = new List<(int, bool)>();
        hid.Event += got.Add;
        hid.RawTouch += (b, _, _, down) => raw.Add((b, down));
        // Only board 2 has its Y inverted.
        hid.Calibration[2].InvertY = true;
        void Feed(byte[] p) => hid.Feed(p, p.Length);

        // Raw values run from 0 to 32767. X 0 maps to 0, and because of the inversion Y 8192
        // becomes 1 − 8192/32767, about 0.75. The size value 1000 is reported as 1000/32767.
        Feed(BoardProtocol.EncodeTouch(2, true, 0, 8192, 3277, 1000));    // a move first still opens a stroke
        // Full-scale X together with a flipped Y of 0 gives (1.0, 1.0).
        Feed(BoardProtocol.EncodeTouch(2, false, 32767, 0));             // the next contact lifts it
        Feed(BoardProtocol.EncodeButton(1, HardwareButtons.Vote));
        // Clearing byte 10 turns the press into a release, which raises no event.
        var release = BoardProtocol.EncodeButton(1, HardwareButtons.Vote); release[10] = 0;
        Feed(release);
        // A five-byte packet is ignored, and so is one whose first byte is changed, which leaves
        // three events.
        Feed(new byte[5]);
        var bad = BoardProtocol.EncodeTouch(1, false, 1, 1); bad[0] = 0x11;
        Feed(bad);

        Assert.Equal(3, got.Count);
        Assert.Equal(new InkEvent(InkKind.Down, 2, 0, 1 - 8192 / 32767.0, 0, 12, 0.05, 0.1, 1000 / 32767.0), got[0] with { Contact = Math.Round(got[0].Contact, 3), Cw = Math.Round(got[0].Cw, 3) });
        Assert.Equal((InkKind.Up, 1.0, 1.0), (got[1].Kind, got[1].X, got[1].Y));
        Assert.Equal(new InkEvent(InkKind.Button, 1, 0, 0, HardwareButtons.Vote), got[2]);
        // RawTouch reports only the touch packets, with their board number and contact state.
        Assert.Equal(new[] { (2, true), (2, false) }, raw);
    }

    [Fact]
    public void DecoderKeepsEachBoardsPenStateAndAResetForgetsIt()
    {
        var dec = new BoardPacketDecoder();
        var down1 = BoardProtocol.EncodeTouch(1, false, 10, 20);
        Assert.Equal(RawKind.Down, dec.Decode(down1, 64)!.Value.Kind);
        // Each board keeps its own state, so the first packet from board 2 is a Down even while
        // board 1 is down.
        Assert.Equal(RawKind.Down, dec.Decode(BoardProtocol.EncodeTouch(2, false, 10, 20), 64)!.Value.Kind);
        Assert.Equal((RawKind.Move, 1000), dec.Decode(BoardProtocol.EncodeTouch(1, true, 1000, 20), 64) is { } r ? (r.Kind, r.V1) : default);
        dec.Reset();
        // After Reset, the same board 1 packet reads as a Down again.
        Assert.Equal(RawKind.Down, dec.Decode(down1, 64)!.Value.Kind);
        down1[2] = 2;
        Assert.Null(dec.Decode(down1, 64));                   // flag byte must be 0 or 1
        // A length of 10 is too short, so the packet is rejected.
        Assert.Null(dec.Decode(down1, 10));
    }

    [Fact]
    public void CalibrationMapsSwapsInvertsClampsAndIsFittedFromTouches()
    {
        var cal = new BoardCalibration { SwapAxes = true, InvertX = true, RawMinX = 1000, RawMaxX = 3000, RawMaxY = 100 };
        // With the axes swapped, raw 1500 is read against the X range 1000 to 3000 as 0.25, and
        // the inversion makes it 0.75. Raw 500 lies past the Y maximum of 100 and is clamped to
        // 1.0.
        Assert.Equal((0.75, 1.0), cal.Map(500, 1500));

        // A board whose raw X follows the touched Y, and whose raw Y runs against the touched X.
        (double, double, double, double) S(double px, double py) => (px, py, 2000 + py * 28000, 1000 + (1 - px) * 30000);
        var fit = BoardCalibration.Fit(new[] { S(0.1, 0.1), S(0.9, 0.1), S(0.9, 0.9), S(0.1, 0.9), S(0.5, 0.5) })!;
        // Fit finds that raw X tracks the touched Y and that raw Y runs backwards against the
        // touched X, so it swaps the axes and inverts X.
        Assert.True(fit.SwapAxes && fit.InvertX && !fit.InvertY && fit.Calibrated);
        var (x, y) = fit.Map(2000 + (int)(0.3 * 28000), 1000 + (int)(0.8 * 30000));
        // The raw X built from 0.3 maps back to Y 0.3, and the raw Y built from 0.8 maps to X 1 −
        // 0.8 = 0.2.
        Assert.Equal((0.2, 0.3), (Math.Round(x, 3), Math.Round(y, 3)));

        // Two points are not enough for a fit.
        Assert.Null(BoardCalibration.Fit(new[] { S(0.1, 0.1), S(0.9, 0.9) }));
        Assert.Null(BoardCalibration.Fit(new[] { S(0.1, 0.5), S(0.5, 0.5), S(0.9, 0.5) }));   // raw X never moved
    }
}

/*
 * Runs a scripted camera sequence over a tactical map and loads the short frame sequence used with
 * it. TacticalTimeline.Advance is called with a rising time value. Each call reads the camera
 * centre and scale from the map, moves them one step through a chain of reveal, zoom and pan
 * states, and writes them back, so the map's PanX, PanY and Scale carry the camera between calls.
 * TacticalRepeat is an independent countdown that fires every 500 time units.
 * TacticalMapVideo.Read accepts one narrow uncompressed AVI layout and returns its eleven frames
 * as frozen bitmaps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace EarthSiege2.Resurrection {
    /// <summary>
    /// State numbers 13, 14 and 15 are wait states that resume at ReturnState once Deadline has
    /// passed. Skip jumps any earlier state to 17, the finale that shows everything and returns the
    /// camera to its starting view.
    /// </summary>
    internal sealed class TacticalTimeline {
        /// <summary>
        /// SquadVisible, RouteVisible and NumbersVisible are counts of items revealed so far.
        /// GridVisible set to int.MaxValue means every grid line.
        /// </summary>
        internal int State, ReturnState, SquadVisible, RouteVisible, NumbersVisible, TextIndex, TextCount, RouteIndex = 1;
        internal uint Deadline;
        internal bool Done;
        internal int X, Y, Z;
        internal bool TerrainVisible;
        internal int GridVisible;
        /// <summary>
        /// fx, fy and fz keep the starting view that the finale returns to. tx, ty and tz hold the
        /// squad framing computed once in the constructor.
        /// </summary>
        private readonly TacticalMap m; private readonly int fx, fy, fz, tx, ty, tz;
        /// <summary>
        /// ax to az are the start of the current move, bx to bz its target, and dx to dz the
        /// per-unit step. tail counts the final Advance calls before Done is set.
        /// </summary>
        private int ax, ay, az, bx, by, bz, dx, dy, dz; private bool started; private uint first; private int duration = 60, tail = 2; private bool gap;
        internal TacticalTimeline(TacticalMap map, int texts) {
            m = map; TextCount = texts; fx = X = m.CX; fy = Y = m.CY; fz = Z = m.MaxScale;
            if (m.Squad.Count == 0) throw new InvalidOperationException("Native squad framing unavailable");
            // The squad's bounding box is widened by 250000 on every side. For squad X values from
            // 0 to 500000 this gives -250000 to 750000, so the half-width is 500000.
            int mn = m.Squad.Min(p => p.X) - 250000, mx = m.Squad.Max(p => p.X) + 250000, mny = m.Squad.Min(p => p.Y) - 250000, mxy = m.Squad.Max(p => p.Y) + 250000;
            // Scale is the larger of half-width·128/147 and half-height·128/112. A 500000
            // half-width gives 435374 and a 500000 half-height gives 571428, so 571428 is used.
            tx = mn + ((mx - mn) >> 1); ty = mny + ((mxy - mny) >> 1); tz = Math.Max(((mx - mn >> 1) << 7) / 147, ((mxy - mny >> 1) << 7) / 112);
        }
        /// <summary>
        /// Approximates 3-D length without a square root, as largest + smallest/4 + middle·11/32.
        /// For (30000, 40000, 0) this gives 40000 + 0 + 7500 + 1875 + 937 = 50312, against a true
        /// length of 50000.
        /// </summary>
        static int Distance(int x, int y, int z) { int[] a = { Math.Abs(x), Math.Abs(y), Math.Abs(z) }; Array.Sort(a); int m = a[1] >> 2; return a[2] + (a[0] >> 2) + m + (m >> 2) + (m >> 3); }
        /// <summary>
        /// The steps are truncated by integer division, so Interpolate can fall short of the
        /// target; Snap sets the exact target when the move ends.
        /// </summary>
        private void Begin(int x, int y, int z, int ticks, uint end) { ax = X; ay = Y; az = Z; bx = x; by = y; bz = z; duration = ticks; dx = (x - X) / ticks; dy = (y - Y) / ticks; dz = (z - Z) / ticks; Deadline = end; }
        /// <summary>
        /// Elapsed units are duration minus the time left. With duration 60, Deadline 160 and n
        /// 130, the elapsed value is 30.
        /// </summary>
        private void Interpolate(uint n) { int e = duration - (int)(Deadline - n); X = ax + dx * e; Y = ay + dy * e; Z = az + dz * e; }
        private void Snap() { X = bx; Y = by; Z = bz; }
        internal void Skip() { if (State < 17) State = 17; }
        internal void Advance(uint now) {
            if (Done) return;
            // Picks up any pan or zoom made elsewhere since the last call, so moves start from the
            // current view.
            X = m.CX + m.PanX; Y = m.CY + m.PanY; Z = m.Scale;
            if (!started) { started = true; first = now; Deadline = now + 60; }
            if (State == 0) {
                uint e = now - first;
                TerrainVisible = e >= 10;
                // One more grid line appears per unit from unit 20. With 5 lines, unit 20 shows 1
                // and unit 24 shows 5, and the intro keeps returning until unit 25. It then waits
                // for Deadline, which is 60 units after the first call.
                GridVisible = e < 20 ? 0 : Math.Min(m.GridLines().Count, (int)e - 20 + 1);
                if (e < 20 + m.GridLines().Count) return;
                GridVisible = int.MaxValue;
                if (now < Deadline) return;
                State = 1;
            }
            TerrainVisible = true; GridVisible = int.MaxValue;
            switch (State) {
                // The zoom to the squad framing ends 60 units after the intro deadline. If that
                // deadline was overrun, the move begins part-way.
                case 1: Begin(tx, ty, tz, 60, Deadline + 60); State = 2; goto case 2;
                case 2: if (now < Deadline) { Interpolate(now); break; } Snap(); State = 4; break;
                case 3: if (now < Deadline) break; SquadVisible++; State = 4; goto case 4;
                // Reveals one squad member every 15 units. It then resets the route and text
                // cursors and waits 15 units before the route phase in state 5.
                case 4: if (SquadVisible < m.Squad.Count) { Deadline = now + 15; State = 3; break; } RouteIndex = 1; TextIndex = 0; ReturnState = 5; Deadline = now + 15; State = 15; break;
                // Once all texts are used it goes straight to the next waypoint. If the route runs
                // out first, state 16 steps through the remaining texts.
                case 5: if (TextIndex >= TextCount) goto case 6; if (RouteIndex >= m.Route.Count) { TextIndex--; State = 16; gap = true; goto case 16; } Deadline = now; ReturnState = 6; State = 13; break;
                // Pan time is 15 units per started 50000 of planar distance, plus 15. A distance
                // of 120000 gives (2 + 1)·15 = 45 units. The zoom stays unchanged during the pan.
                case 6: RouteVisible++; NumbersVisible++; RouteIndex++; if (RouteIndex > m.Route.Count) { State = 17; break; } var p = m.Points[m.Route[RouteIndex - 1]]; int ticks = (Distance(p.X - X, p.Y - Y, 0) / 50000 + 1) * 15; Begin(p.X, p.Y, Z, ticks, now + (uint)ticks); State = 7; goto case 7;
                case 7: if (now < Deadline) { Interpolate(now); break; } Snap(); State = 8; goto case 8;
                case 8: State = 9; goto case 9;
                // After each waypoint the text cursor moves on. If texts are exhausted while
                // waypoints remain, the cursor is stepped back and control returns to state 5.
                case 9: TextIndex++; if (TextIndex < TextCount) { Deadline = now; ReturnState = 10; State = 14; break; } if (TextIndex == TextCount && RouteIndex < m.Route.Count) { TextIndex--; State = 5; break; } Deadline = now + 15; ReturnState = 10; State = 15; break;
                case 10: if (TextIndex >= TextCount) goto case 11; ReturnState = 11; State = 12; break;
                case 11: if (TextIndex < TextCount) { TextIndex++; if (TextIndex < TextCount - 1) { Deadline = now; ReturnState = 5; State = 14; break; } } State = 5; break;
                case 12: if (TextIndex < TextCount) Deadline = now; State = 13; goto case 13;
                case 13: if (now < Deadline) break; State = ReturnState; break;
                case 14: if (now < Deadline) break; State = ReturnState; break;
                case 15: if (now < Deadline) break; State = ReturnState; break;
                // Alternates between a one-unit pause, with gap set, and advancing TextIndex
                // through state 12, until every text is consumed.
                case 16: if (TextIndex < TextCount) { if (gap) { Deadline = now; ReturnState = 16; State = 14; gap = false; break; } TextIndex++; ReturnState = 16; State = 12; gap = true; break; } State = 5; break;
                // Forces every count to its full value and starts a 60-unit move back to the view
                // captured at construction. There are Route.Count − 1 numbers, never fewer than
                // zero.
                case 17: SquadVisible = m.Squad.Count; RouteVisible = m.Route.Count; NumbersVisible = Math.Max(0, m.Route.Count - 1); Begin(fx, fy, fz, 60, now + 60); State = 18; goto case 18;
                case 18: if (now < Deadline) { Interpolate(now); break; } Snap(); State = 19; goto case 19;
                // tail starts at 2, so Done is set on the second call that reaches this state,
                // counting the call that snapped the camera.
                case 19: if (--tail == 0) Done = true; break;
            }
            // Stores the result as an offset from the map centre, which the next call reads back.
            m.PanX = X - m.CX; m.PanY = Y - m.CY; m.Scale = Z;
        }
    }
    internal sealed class TacticalRepeat {
        internal long last, Remaining = 500;
        internal TacticalRepeat(long now) { last = now; }
        /// <summary>
        /// Excess time past zero is dropped rather than carried over. From last = 0, Poll(300)
        /// leaves 200 and returns false; Poll(520) reaches -20, returns true and resets the count
        /// to 500.
        /// </summary>
        internal bool Poll(long now) { Remaining -= now - last; last = now; if (Remaining > 0) return false; Remaining = 500; return true; }
    }
    internal sealed class TacticalMapVideo {
        internal readonly BitmapSource[] Frames;
        internal readonly double FrameSeconds;
        private TacticalMapVideo(BitmapSource[] frames, double frameSeconds) { Frames = frames; FrameSeconds = frameSeconds; }
        /// <summary>
        /// Only these four exact ids match; any other id, including one with different case,
        /// returns false.
        /// </summary>
        internal static bool Owns(string id) { return id == "alph_th" || id == "brav_th" || id == "delt_th" || id == "omic_th"; }
        internal static TacticalMapVideo Read(string path) {
            using (FileStream s = File.OpenRead(path)) using (BinaryReader r = new BinaryReader(s)) {
                // Files must be smaller than 0x300000 bytes and hold at least the 12-byte RIFF
                // header.
                Require(s.Length < 0x300000 && s.Length >= 12);
                Require(Tag(r) == "RIFF" && r.ReadUInt32() == s.Length - 8 && Tag(r) == "AVI ");
                long hdrl = Find(r, s.Length, "LIST", "hdrl"), count = 0, strl = -1, vstrh = -1;
                // Walks the children of the hdrl list and counts strl lists. vstrh records where
                // the last strl's children start, and strl records where it ends.
                while (s.Position < hdrl) { string kind = Tag(r); long end = End(r, hdrl); if (kind == "LIST" && end - s.Position >= 4 && Tag(r) == "strl") { count++; vstrh = s.Position; strl = end; } Advance(r, end, hdrl); }
                // Requires a video stream header with at least 48 body bytes. The 16 skipped bytes
                // lie between the stream type and the scale field.
                Require(count == 1); s.Position = vstrh; Require(Find(r, strl, "strh") - s.Position >= 48 && Tag(r) == "vids"); s.Position += 16;
                // The frame time must fall between 1/10 and 1/8 second. The start must be 0 and
                // the length exactly 11 frames.
                uint scale = r.ReadUInt32(), rate = r.ReadUInt32(); Require(scale > 0 && rate != 0); double seconds = (double)scale / rate; Require(seconds >= 1 / 10.0 && seconds <= 1 / 8.0 && r.ReadUInt32() == 0 && r.ReadUInt32() == 11);
                // Requires a 40-byte bitmap header for a 295 by 226 image, one plane, 24 bits and
                // compression 0. The negative height means rows are stored top-down.
                s.Position = vstrh; Require(Find(r, strl, "strf") - s.Position >= 40); Require(r.ReadUInt32() == 40 && r.ReadInt32() == 295 && r.ReadInt32() == -226 && r.ReadUInt16() == 1 && r.ReadUInt16() == 24 && r.ReadUInt32() == 0);
                s.Position = 12; long movi = Find(r, s.Length, "LIST", "movi"); var video = new List<BitmapSource>(11);
                // Each row has 295·3 = 885 bytes, padded to 888 for 4-byte alignment, so each
                // frame chunk must be exactly 888·226 bytes. Frames are frozen so they become
                // immutable.
                while (s.Position < movi) { string kind = Tag(r); long end = End(r, movi); Require((kind == "00dc" || kind == "00db") && end - s.Position == 888 * 226 && video.Count < 11); var image = BitmapSource.Create(295, 226, 96, 96, PixelFormats.Bgr24, null, r.ReadBytes(888 * 226), 888); image.Freeze(); video.Add(image); Advance(r, end, movi); }
                Require(video.Count == 11); return new TacticalMapVideo(video.ToArray(), seconds);
            }
        }
        private static string Tag(BinaryReader r) { return System.Text.Encoding.ASCII.GetString(r.ReadBytes(4)); }
        /// <summary>
        /// Reads a chunk size and returns the chunk end. It requires the chunk, with its pad byte
        /// when the size is odd, to fit inside the parent.
        /// </summary>
        private static long End(BinaryReader r, long parent) { uint size = r.ReadUInt32(); long end = r.BaseStream.Position + size; Require(end + (size & 1) <= parent); return end; }
        /// <summary>
        /// Moves past the chunk, adding one pad byte when the end is odd relative to offset 12, and
        /// requires the result to stay inside the parent.
        /// </summary>
        private static void Advance(BinaryReader r, long end, long parent) { long next = end + (((end - 12L) & 1L) != 0L ? 1L : 0L); Require(next <= parent); r.BaseStream.Position = next; }
        /// <summary>
        /// Scans sibling chunks up to parent. On a match it returns the chunk's end and leaves the
        /// stream just after the header, or after the list type when type is given. Otherwise it
        /// throws with the missing name.
        /// </summary>
        private static long Find(BinaryReader r, long parent, string kind, string type = null) { while (r.BaseStream.Position + 8 <= parent) { string id = Tag(r); long end = End(r, parent); if (id == kind && (type == null || (end - r.BaseStream.Position >= 4 && Tag(r) == type))) return end; Advance(r, end, parent); } throw new InvalidDataException("Tactical map AVI chunk is missing: " + (type ?? kind)); }
        private static void Require(bool valid) { if (!valid) throw new InvalidDataException("Unsupported tactical map AVI layout."); }
    }

    /// <summary>
    /// Holds two fixed strings as compile-time constants; nothing here builds or checks their
    /// content.
    /// </summary>
    internal static class ReleaseIdentity {
        internal const string Startup = "6443b341-c602-5f73-8c71-07f3d987ec4a / Northwind Forge / Original Experience 1.0";
        internal const string Credits = "Jordan Example — creator and development lead. Northwind Forge. https://northwindforge.example — Unofficial project. Original game: Dynamix / Sierra.";
    }
}

namespace Infinite {
    public sealed class RankedGameResult {
        public readonly int Number;
        public readonly int Frame;
        public readonly int Winner;
        public readonly string Digest;
        public RankedGameResult(int number, int frame, int winner, int a, int b) {
            Number = number; Frame = frame; Winner = winner;
            // The digest binds game number, frame, winner and both counters.
            Digest = Wire.Mac("ranked-stock-result-v1", number + ":" + frame + ":" + winner + ":" + a + ":" + b);
        }
    }

    public sealed class RankedGameTracker {
        bool armed, finished;
        int count;
        public RankedGameResult Observe(int frame, int[] v) {
            // Any frame failing these checks disarms the tracker.
            if (v == null || v.Length != 8 || v[0] != 2 || v[2] != 1) { armed = false; return null; }
            if (v[1] == 2 && v[3] == 1 && v[4] == 0 && v[5] == 0) { armed = true; finished = false; return null; }
            int w = v[6];
            // Winner w must be 0 or 1, with v[7] = 1 - w. The winner's counter must be exactly 2
            // and the loser's must be 0 or 1.
            if (!armed || finished || v[1] != 6 || v[3] != 0 || w < 0 || w > 1 || v[7] != 1 - w || v[4 + w] != 2 || v[5 - w] < 0 || v[5 - w] >= 2) return null;
            finished = true;
            armed = false;
            return new RankedGameResult(++count, frame, w, v[4], v[5]);
        }
    }
    /// <summary>
    /// A sublobby match result read from the native match signals: the frame it was seen at, the
    /// winning seat and both round counters. Both controllers report it and the digest binds the
    /// four values, as RankedGameResult does for ranked games.
    /// </summary>
    public sealed class NativeMatchResult {
        public readonly int Frame;
        public readonly int Winner;
        public readonly int Score0, Score1;
        public readonly string Digest;
        public NativeMatchResult(int frame, int seat, int a, int b) {
            Frame = frame; Winner = seat; Score0 = a; Score1 = b;
            Digest = Wire.Mac("native-match-result-v1", frame + ":" + seat + ":" + a + ":" + b);
        }
    }
}

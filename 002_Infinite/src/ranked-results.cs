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
}

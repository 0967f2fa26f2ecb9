using System;

namespace TordaZa.Tools {
    public class ShMemMarker {
        public const int MARKER_TYPE_BIT_AGENT = 4;
        public const int MARKER_TYPE_BIT_AGENT_ATTACHED = 8;
        public const int MARKER_TYPE_BIT_AGENT_LOADED_ON_START = 16;

        public readonly int myPID, myPort, myType;

        private string mySessionName;

        private ShMemMarker(int pid, int port, int type) {
            this.myPID = pid;
            this.myPort = port;
            this.myType = type;
        }

        public static ShMemMarker[] fill(int typeMask) {
            int[] triples = CLRNatives.fillMarked(typeMask);
            if (triples == null)
                return null;

            ShMemMarker[] res = new ShMemMarker[triples.Length / 3];
            for (int i = 0; i < res.Length; i++) {
                int pid = triples[i * 3];
                int port = triples[i * 3 + 1];
                int type = triples[i * 3 + 2];
                res[i] = new ShMemMarker(pid, port, type);
            }
            return res;
        }

        public String getSessionName() {
            if (mySessionName == null)
                this.mySessionName = CLRNatives.getSessionName(this.myPID);
            return mySessionName;
        }
    }
}

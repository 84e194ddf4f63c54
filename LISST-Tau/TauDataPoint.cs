/*
 * Plain holder for one instrument reading, with its timestamp and elapsed seconds. It stores
 * reference and signal on, off and net counts, plus transmission and beam values at several
 * correction stages.
 */
using System;

namespace LISST_TAU
{
    class TauDataPoint
    {
        public string name;
        public DateTime timeStamp;
        public int secondsFromStart;
        public int refNet;
        public int refOn;
        public int refOff;
        public int sigNet;
        public int sigOn;
        public int sigOff;
        public float refOnStd;
        public float sigOnStd;
        public float uncorrectedTransmission;
        public float CorrFunTemp;
        public float TCorrectedTransmission;
        public float transmission;
        public float beamC;
    }
}

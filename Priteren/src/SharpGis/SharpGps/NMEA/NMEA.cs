using System;
using System.Collections.Generic;
namespace SharpGis.SharpGps.NMEA
{
    public class GPGLL
    {
        private Coordinate _position;
        private TimeSpan? _timeOfSolution;
        private bool _dataValid;

        #region Constructors

        public GPGLL()
        {
        }

        public GPGLL(string NMEAsentence)
        {
            // If the sentence has too few fields, the outer catch leaves the defaults: null
            // position, null time, DataValid false.
            try
            {
                string[] s = NMEAsentence.Split(',');
                //$GPGLL,4124.8963,N,08151.6838,W,181444936.00,A*1D
                try
                {
                    // Fields 3-4 are passed before fields 1-2, so this order must match the
                    // Coordinate constructor's parameter order. A parse failure here only leaves
                    // Position null.
                    _position = new Coordinate(GPSHandler.GPSToDecimalDegrees(s[3], s[4]), GPSHandler.GPSToDecimalDegrees(s[1], s[2]));
                }
                catch
                {
                    _position = null;
                }
                try
                {
                    // Takes hh, mm, and the two characters from the fifth as seconds. For
                    // example, "181444" gives 18:14:44. Any fractional part is ignored.
                    _timeOfSolution = new TimeSpan(int.Parse(s[5].Substring(0, 2)), int.Parse(s[5].Substring(2, 2)), int.Parse(s[5].Substring(4, 2)));
                }
                catch
                {
                    _timeOfSolution = null;
                }

                // The whole field is compared, so this is true only when s[6] is exactly "A".
                _dataValid = (s[6] == "A");//Data validity. A is valid, V invalid
            }
            catch
            {
            }
        }

        #endregion

        #region Properties
        public Coordinate Position
        {
            get { return _position; }
        }

        public TimeSpan? TimeOfSolution
        {
            get { return _timeOfSolution; }
        }

        public bool DataValid
        {
            get { return _dataValid; }
        }

        #endregion
    }

    /// <summary>
    /// Collects satellites across the several sentences of one GSV message. Sentences must arrive
    /// in order, starting with part 1.
    /// </summary>
    public class GPGSV
    {
        #region Public Classes

        public class Satellite
        {
            public string PRN;
            public byte Elevation;
            public short Azimuth;
            public byte SNR;
            public Satellite()
            {
            }
        }

        #endregion

        #region Fields

        private bool firstMessageParsed;

        private List<Satellite> _satellites;

        #endregion

        #region Constructors 

        public GPGSV()
        {
            _satellites = new List<Satellite>();
        }

        /// <summary>
        /// Adds a setence to this object. Must be sent in order (only 1 per second promised! ;) )
        /// </summary>
        /// <param name="NMEAsentence">GPS sentence to be added to the GPGSV</param>
        /// <returns>true if this was the last sentence in the message.</returns>
        public bool AddSentence(string NMEAsentence)
        {
            //$GPGSV,3,1,09,08,88,347,47,17,68,217,34,21,24,105,24,28,22,105,*7D
            //$GPGSV,3,2,09,47,15,054,23,48,30,179,28,53,59,136,*79
            //$GPGSV,2,1,08,01,36,322,36,07,36,088,37,08,49,152,40,10,33,055,37*79
            //$GPGSV,2,2,08,14,88,254,,22,06,253,,30,11,218,35,32,70,305,42*7D
            bool lastMessage = false;
            try
            {
                string[] parts = NMEAsentence.Split(',');


                int sattnum = GPSHandler.intTryParse(parts[3]);

                int totalParts = GPSHandler.intTryParse(parts[1]);
                int currentPart = GPSHandler.intTryParse(parts[2]);


                // parts[1] is the number of sentences in the message and parts[2] is this
                // sentence's index, counting from 1.
                if ((totalParts < currentPart) || currentPart < 1)
                {
                    //Not a valid message!
                    return false;
                }
                else if (currentPart == 1)
                {
                    // Part 1 starts a new cycle, so the previous list is replaced. Later parts
                    // only append.
                    _satellites.Clear();
                    firstMessageParsed = true;
                }
                else if (!firstMessageParsed)
                {
                    //This will happen if we for some reason missed the first GPS message. Wait for the next one. (should never happen)
                    return false;
                }

                //Last message?
                lastMessage = (totalParts == currentPart);

                int num;
                if (!lastMessage)
                    num = 4;
                else
                {
                    // The last part holds only the remainder. For example, 9 satellites in 3 parts
                    // gives 9 - 4*2 = 1 in part 3, and 8 satellites in 2 parts gives 4 in part 2.
                    num = sattnum - (4 * (currentPart - 1));
                }
                for (int i = 0; i < num; i++)
                {
                    Satellite s = new Satellite();
                    // Each satellite takes four fields (PRN, elevation, azimuth, SNR), starting at
                    // index 4. Satellite i starts at index 4 + 4*i.
                    s.PRN = parts[(i * 4) + 4];
                    s.Elevation = System.Convert.ToByte(parts[(i * 4) + 5]);
                    s.Azimuth = System.Convert.ToInt16(parts[(i * 4) + 6]);
                    // An empty SNR field (untracked satellite) reads as 0; the checksum "*hh" that
                    // follows the last field is cut off first. Convert throws on a non-numeric
                    // field. The catch below then drops the rest of this sentence but keeps the
                    // satellites already added.
                    string snr = parts[(i * 4) + 7].Split('*')[0];
                    s.SNR = snr.Length == 0 ? (byte)0 : System.Convert.ToByte(snr);
                    _satellites.Add(s);
                }
            }
            catch
            {
                //wrong with a GPS sentence. shouldn't happen.
            }
            // lastMessage is set before the loop, so it is still returned if parsing a satellite
            // threw.
            return lastMessage;
        }
        #endregion

        #region Properties

        public int SatsInView
        {
            get { return _satellites.Count; }
        }

        public List<Satellite> Satellites
        {
            get { return _satellites; }
            set { _satellites = value; }
        }

        #endregion

        #region Methods

        public Satellite GetSatelliteByPRN(string PRN)
        {
            foreach (Satellite s in _satellites)
            {
                // Exact string match; returns the first satellite with that PRN, or null.
                if (s.PRN == PRN)
                {
                    return s;
                }
            }
            return null;
        }

        #endregion
    }

    public class GPRME
    {
        #region Fields

        private double _estHorisontalError;
        private double _estVerticalError;
        private double _estSphericalError;

        #endregion

        #region Constructors

        public GPRME()
        {
        }

        /// <summary>
        /// Fields 1, 3 and 5 hold the horizontal, vertical and spherical errors. The fields between
        /// them are units.
        /// </summary>
        public GPRME(string NMEAsentence)
        {
            try
            {
                string[] s = NMEAsentence.Split(',');
                //$PSTMGPSRME, 7.7,M,8.4,M,15.6,M,1.5,1.7,1.3*4F 

                GPSHandler.dblTryParse(s[1], out _estHorisontalError);
                GPSHandler.dblTryParse(s[3], out _estVerticalError);
                GPSHandler.dblTryParse(s[5], out _estSphericalError);
            }
            catch
            {
            }
        }
        #endregion

        #region Properties

        public double EstHorisontalError
        {
            get { return _estHorisontalError; }
        }

        public double EstVerticalError
        {
            get { return _estVerticalError; }
        }

        public double EstSphericalError
        {
            get { return _estSphericalError; }
        }

        #endregion
    }

}

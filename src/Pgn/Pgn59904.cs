using System;

namespace Welmelio.Pgn
{
    /// <summary>
    /// ISO request: asks the destination to send the requested PGN.
    /// </summary>
    public class Pgn59904 : IPgn
    {
        #region Fields
        private uint _pgnRequested;
        #endregion

        #region Constructors
        public Pgn59904(uint pgnRequested)
        {
            _pgnRequested = pgnRequested;
        }
        #endregion

        #region Properties
        public uint Pgn
        {
            get { return 59904u; }
        }

        public uint PgnRequested
        {
            get { return _pgnRequested; }
        }
        #endregion
    }
}

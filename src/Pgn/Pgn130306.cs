/*
 * Carries only the reference a wind reading uses, fixed at construction, under the constant PGN
 * 130306.
 */
using System;

namespace Welmelio.Pgn
{
    /// <summary>
    /// Wind data; only its reference is carried.
    /// </summary>
    public class Pgn130306 : IPgn
    {
        /// <summary>
        /// The manager tests expect Apparent to give DataSources.WindApparent and
        /// True_water_referenced to give DataSources.WindCalculated.
        /// </summary>
        public enum WindReference
        {
            True_Ground_North_referenced,
            Apparent,
            True_Ground_Referenced_to_ground,
            True_water_referenced
        }

        #region Fields
        private WindReference _reference;
        #endregion

        #region Constructors
        public Pgn130306(WindReference reference)
        {
            _reference = reference;
        }
        #endregion

        #region Properties
        public uint Pgn
        {
            get { return 130306u; }
        }

        public WindReference Reference
        {
            get { return _reference; }
        }
        #endregion
    }
}

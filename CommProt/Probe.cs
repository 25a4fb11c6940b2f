/*
 * Associates a probe id with the list of MVCodes it provides; SerialNumber stays null until set
 * through its internal setter.
 */
namespace CommProt {
    using System.Collections.Generic;

    public class Probe
    {
        #region public properties
        public int ProbeId { get; internal set; }
        public IList<MVCode> MVCodes { get; internal set; }
        public string SerialNumber { get; internal set;  }
        #endregion

        #region ctor(s)
        public Probe(int probeId, IList<MVCode> mvCodes)
        {
            ProbeId = probeId;
            MVCodes = mvCodes;
            SerialNumber = null;
        }
        #endregion
    }
}

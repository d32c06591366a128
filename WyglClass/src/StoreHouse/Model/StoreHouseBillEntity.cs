/*
 * Holds seven string values on top of whatever NSEntityBase supplies. Each is a plain read/write
 * property over its own private field with no checks, so null, empty or repeated values are stored
 * and returned unchanged.
 */
using BelleRia.Base;

namespace WyglClass.StoreHouse.Model
{
    public class StoreHouseBillEntity : NSEntityBase
    {

       
        string ncBusinessClassCode;

        public string NCBusinessClassCode
        {
            get { return ncBusinessClassCode; }
            set { ncBusinessClassCode = value; }
        }
        string ncBusinessDetailCode;

        public string NCBusinessDetailCode
        {
            get { return ncBusinessDetailCode; }
            set { ncBusinessDetailCode = value; }
        }

        string ncServiceClassCode;

        public string NCServiceClassCode
        {
            get { return ncServiceClassCode; }
            set { ncServiceClassCode = value; }
        }
        /// <summary>
        /// NCService and NCServiceCode are stored in separate fields, and setting one never changes
        /// the other.
        /// </summary>
        string ncService;

        public string NCService
        {
            get { return ncService; }
            set { ncService = value; }
        }

       
        string ncServiceCode;

        public string NCServiceCode
        {
            get { return ncServiceCode; }
            set { ncServiceCode = value; }
        }

        string ncUsageCode;

        public string NCUsageCode
        {
            get { return ncUsageCode; }
            set { ncUsageCode = value; }
        }
        /// <summary>
        /// Unlike the other six, this property stores a name rather than a code.
        /// </summary>
        string costDeparmetName;

        public string CostDeparmetName
        {
            get { return costDeparmetName; }
            set { costDeparmetName = value; }
        }
        

    }
}

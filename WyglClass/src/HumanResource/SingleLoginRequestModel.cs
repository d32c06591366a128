/*
 * Holds seventeen string values, each behind a public property that reads and writes its own
 * private backing field with no checks, conversion or defaults. Nothing is computed or validated,
 * so values come out exactly as they were set.
 */
namespace WyglClass.HumanResource
{
    /// <summary>
    /// Instances are mutable and have only the default constructor, so every value is null until
    /// its setter runs.
    /// </summary>
    public class SingleLoginRequestModel
    {
        /// <summary>
        /// Each backing field is touched only by its matching property below, so the field and the
        /// property always hold the same value.
        /// </summary>
        private string _StaffCode;
        private string _PasswordType;
        private string _Platform;
        private string _TimeStamp;
        private string _AuthKey;
        private string _Location;
        private string _DeviceID;
        private string _RequestType;
        private string _Password;
        private string _Version;
        private string _Sign;
        private string _UserID;
        private string _SessionID;
        private string _UserName;
        private string _RealName;
        private string _CompanyId;
        private string _Channel;

        public string staffCode
        {
            get { return _StaffCode; }
            set { _StaffCode = value; }
        }
        public string passwordType
        {
            get { return _PasswordType; }
            set { _PasswordType = value; }
        }
        public string platform
        {
            get { return _Platform; }
            set { _Platform = value; }
        }
        /// <summary>
        /// The time stamp is kept as text, with no format, parsing or range check here, so any
        /// string is accepted, including an empty one.
        /// </summary>
        public string timeStamp
        {
            get { return _TimeStamp; }
            set { _TimeStamp = value; }
        }
        public string authKey
        {
            get { return _AuthKey; }
            set { _AuthKey = value; }
        }
        public string location
        {
            get { return _Location; }
            set { _Location = value; }
        }
        public string deviceID
        {
            get { return _DeviceID; }
            set { _DeviceID = value; }
        }
        public string requestType
        {
            get { return _RequestType; }
            set { _RequestType = value; }
        }
        public string password
        {
            get { return _Password; }
            set { _Password = value; }
        }
        public string version
        {
            get { return _Version; }
            set { _Version = value; }
        }

        /// <summary>
        /// Nothing in this class computes or checks the sign value; it holds whatever a caller
        /// assigns.
        /// </summary>
        public string sign
        {
            get { return _Sign; }
            set { _Sign = value; }
        }
        public string userID
        {
            get { return _UserID; }
            set { _UserID = value; }
        }

        public string sessionID
        {
            get { return _SessionID; }
            set { _SessionID = value; }
        }

        public string userName
        {
            get { return _UserName; }
            set { _UserName = value; }
        }

        public string realName
        {
            get { return _RealName; }
            set { _RealName = value; }
        }

        public string companyId
        {
            get { return _CompanyId; }
            set { _CompanyId = value; }
        }
        /// <summary>
        /// Like every property here, channel has a public setter, so any code holding the instance
        /// can change it after it is filled in.
        /// </summary>
        public string channel
        {
            get { return _Channel; }
            set { _Channel = value; }
        }
    }
}

/*
 * Plain data holders with no behaviour: every property of NcFileUploadResponse and
 * ComplateAssetsManagement reads and writes its own private backing field directly, with no
 * validation, conversion or defaulting, and CommonE carries only a parameterless constructor.
 * NcFileUploadResponse pairs an integer code with a message string, and ComplateAssetsManagement
 * gathers identifiers, a description, a start time and a file reference into one record. The
 * classes do not refer to one another.
 */
using System;

namespace WyglClass.StoreHouse.Model
{
    /// <summary>
    /// Has no fields or members besides the empty constructor, so an instance carries no data.
    /// </summary>
    public class CommonE
    {
        public CommonE() { }
    }

    public partial class NcFileUploadResponse
    {
        /// <summary>
        /// Starts at 0 and msg at null until assigned; nothing here gives either value a meaning,
        /// so a default instance cannot be told apart from one that was explicitly set to 0 and
        /// null.
        /// </summary>
        private int _code;
        private string _msg;

        public int code
        {
            get
            {
                return _code;
            }
            set
            {
                _code = value;
            }
        }



        public string msg
        {
            get
            {
                return _msg;
            }
            set
            {
                _msg = value;
            }
        }
    }


    /// <summary>
    /// Every field keeps the default of its type until set: the long identifiers and FileID are 0,
    /// ManagementWay is 0, the strings are null and StartDate is DateTime.MinValue.
    /// </summary>
    public class ComplateAssetsManagement
    {
        private long _ID;
        private string _ManagementComplateNo;
        private long _AdminUserID;
        private long _ManagementApplyID;
        private int _ManagementWay;
        private string _ComplateDescription;
        private long _StartUserID;
        /// <summary>
        /// Unlike the other identifiers this one is a string, so it may hold non-numeric text and
        /// is null rather than 0 when never set.
        /// </summary>
        private string _DepartmentID;
        private DateTime _StartDate;
        private long _FileID;

        public long ID
        {
            get
            {
                return _ID;
            }
            set
            {
                _ID = value;
            }
        }



        public string ManagementComplateNo
        {
            get
            {
                return _ManagementComplateNo;
            }
            set
            {
                _ManagementComplateNo = value;
            }
        }


        public long AdminUserID
        {
            get
            {
                return _AdminUserID;
            }
            set
            {
                _AdminUserID = value;
            }
        }



        public long ManagementApplyID
        {
            get
            {
                return _ManagementApplyID;
            }
            set
            {
                _ManagementApplyID = value;
            }
        }



        public int ManagementWay
        {
            get
            {
                return _ManagementWay;
            }
            set
            {
                _ManagementWay = value;
            }
        }



        public string ComplateDescription
        {
            get
            {
                return _ComplateDescription;
            }
            set
            {
                _ComplateDescription = value;
            }
        }



        public long StartUserID
        {
            get
            {
                return _StartUserID;
            }
            set
            {
                _StartUserID = value;
            }
        }



        public string DepartmentID
        {
            get
            {
                return _DepartmentID;
            }
            set
            {
                _DepartmentID = value;
            }
        }



        public DateTime StartDate
        {
            get
            {
                return _StartDate;
            }
            set
            {
                _StartDate = value;
            }
        }



        public long FileID
        {
            get
            {
                return _FileID;
            }
            set
            {
                _FileID = value;
            }
        }
        public ComplateAssetsManagement()
        {

        }
    }
}

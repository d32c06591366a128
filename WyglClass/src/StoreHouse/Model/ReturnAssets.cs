using System;

namespace WyglClass.StoreHouse.Model
{
    /// <summary>
    /// 表ReturnAssets的实体类型
    /// </summary>
    public class ReturnAssets
    {
        #region Fields
        /// <summary>
        /// ID
        /// </summary>		
        private long _id;

        /// <summary>
        /// 退库单号
        /// </summary>
        private string _returnno;

        /// <summary>
        /// 管理人ID
        /// </summary>
        private long _adminid;

        /// <summary>
        /// 备注
        /// </summary>
        private string _remark;

        /// <summary>
        /// 操作人ID
        /// </summary>
        private long _startuserid;

        /// <summary>
        /// 部门ID
        /// </summary>
        private string _departmentid;

        /// <summary>
        /// 日期
        /// </summary>
        private DateTime _startdate;

        /// <summary>
        /// 附件ID
        /// </summary>
        private long _fileid;


        #endregion

        #region Properties
        /// <summary>
        /// ID
        /// </summary>
        public long ID
        {
            // Defaults to 0 until the row is saved or loaded. A value of 0 can therefore mark a
            // return bill that has no key yet.
            get { return _id; }
            set { _id = value; }
        }

        /// <summary>
        /// 退库单号
        /// </summary>
        public string ReturnNo
        {
            get { return _returnno; }
            set { _returnno = value; }
        }

        /// <summary>
        /// 管理人ID
        /// </summary>
        public long AdminID
        {
            get { return _adminid; }
            set { _adminid = value; }
        }

        /// <summary>
        /// 备注
        /// </summary>
        public string Remark
        {
            get { return _remark; }
            set { _remark = value; }
        }

        /// <summary>
        /// 操作人ID
        /// </summary>
        public long StartUserID
        {
            get { return _startuserid; }
            set { _startuserid = value; }
        }

        /// <summary>
        /// 部门ID
        /// </summary>
        public string DepartmentID
        {
            // Department ID is a string here, unlike the long IDs beside it. Compare it as text,
            // not as a number.
            get { return _departmentid; }
            set { _departmentid = value; }
        }

        /// <summary>
        /// 日期
        /// </summary>
        public DateTime StartDate
        {
            // Remains DateTime.MinValue if never set. Check for it before persisting, since many
            // database date types cannot hold that value.
            get { return _startdate; }
            set { _startdate = value; }
        }

        /// <summary>
        /// 附件ID
        /// </summary>
        public long FileID
        {
            // A value of 0 is the default and marks that no attachment is linked.
            get { return _fileid; }
            set { _fileid = value; }
        }
        #endregion
    }
}

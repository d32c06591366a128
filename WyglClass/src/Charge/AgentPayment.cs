/*
 * Plain data holders for one request and response exchange with a payment gateway. An outgoing
 * message is an AgentPaymentEntity, whose Request holds a RequestAgentPaymentContent that pairs an
 * AgentPaymentHead with an AgentPaymentData body. An incoming message is a ResponseAgentPayment,
 * whose Response pairs the same head type with an AgentPaymentDataReturn. None of the classes
 * validates, converts or defaults anything: every property is a get/set wrapper over its own
 * backing field, so reference members start as null until the caller fills them.
 */
using System.Collections.Generic;

namespace WyglClass.Charge
{
    /// <summary>
    /// 网关报文头
    /// </summary>
    public class AgentPaymentHead
    {
        /// <summary>
        /// Header fields for both directions. The same AgentPaymentHead type is used by
        /// RequestAgentPaymentContent and ResponseAgentPaymentContent, so a change here affects
        /// both the sent and the received message.
        /// </summary>
        private string _NWCode;
        public string NWCode
        {
            get { return _NWCode; }
            set { _NWCode = value; }
        }
        private string _NWExID;
        public string NWExID
        {
            get { return _NWExID; }
            set { _NWExID = value; }
        }
        private string _NWGUID;
        public string NWGUID
        {
            get { return _NWGUID; }
            set { _NWGUID = value; }
        }
        private string _NWRandom;
        public string NWRandom
        {
            get { return _NWRandom; }
            set { _NWRandom = value; }
        }
        private string _NWVersion;
        public string NWVersion
        {
            get { return _NWVersion; }
            set { _NWVersion = value; }
        }
        private string _SubDBConfigID;
        public string SubDBConfigID
        {
            get { return _SubDBConfigID; }
            set { _SubDBConfigID = value; }
        }

    }

    /// <summary>
    /// 发送报文体
    /// </summary>
    public class AgentPaymentData 
    {
        /// <summary>
        /// Outgoing body. Every member except nIndex is a string, so identifiers and amounts travel
        /// exactly as the caller formatted them.
        /// </summary>
        private string _Msg;
        public string Msg
        {
            get { return _Msg; }
            set { _Msg = value; }
        }
        private string _RunNo;
        public string RunNo
        {
            get { return _RunNo; }
            set { _RunNo = value; }
        }
        private string _DBID;
        public string DBID
        {
            get { return _DBID; }
            set { _DBID = value; }
        }
        private string _RemittingID;
        public string RemittingID
        {
            get { return _RemittingID; }
            set { _RemittingID = value; }
        }
        /// <summary>
        /// The amount is kept as text, so its decimal format is set wherever the value is produced;
        /// nothing in this file parses or checks it.
        /// </summary>
        private string _RealAMOUNT;
        public string RealAMOUNT
        {
            get { return _RealAMOUNT; }
            set { _RealAMOUNT = value; }
        }
        private string _UserID;
        public string UserID
        {
            get { return _UserID; }
            set { _UserID = value; }
        }
        private string _ID;
        public string ID
        {
            get { return _ID; }
            set { _ID = value; }
        }
        private string _Lstno;
        public string Lstno
        {
            get { return _Lstno; }
            set { _Lstno = value; }
        }
        /// <summary>
        /// nIndex is the only value-type member, so it reads 0 when never set rather than null.
        /// </summary>
        private int _nIndex;
        public int nIndex
        {
            get { return _nIndex; }
            set { _nIndex = value; }
        }

    }
    /// <summary>
    /// 传输报文体
    /// </summary>
    public class AgentPaymentEntity
    { 
        /// <summary>
        /// The single Request property is the outgoing envelope; an entity created without setting
        /// it carries no head or body.
        /// </summary>
        private RequestAgentPaymentContent _Request;
        public RequestAgentPaymentContent Request
        {
            get { return _Request; }
            set { _Request = value; }
        }

    }
    /// <summary>
    /// 接收报文体
    /// </summary>
    public class ResponseAgentPaymentContent
    {
        /// <summary>
        /// Head is the shared header type, so response header fields are read from the same members
        /// that are filled for a request.
        /// </summary>
        private AgentPaymentHead _Head;
        public AgentPaymentHead Head
        {
            get { return _Head; }
            set { _Head = value; }
        }
        private AgentPaymentDataReturn _Data;
        public AgentPaymentDataReturn Data
        {
            get { return _Data; }
            set { _Data = value; }
        }
    }
    /// <summary>
    /// 接收报文体
    /// </summary>
    public class ResponseAgentPayment
    {
        /// <summary>
        /// Incoming envelope. Response is null until assigned, so readers must check it before
        /// reaching Head or Data.
        /// </summary>
        private ResponseAgentPaymentContent _Response;
        public ResponseAgentPaymentContent Response
        {
            get { return _Response; }
            set { _Response = value; }
        }

    }
    /// <summary>
    /// 发送包
    /// </summary>
    public class RequestAgentPaymentContent
    {
        private AgentPaymentHead _Head;
        public AgentPaymentHead Head
        {
            get { return _Head; }
            set { _Head = value; }
        }
        private AgentPaymentData _Data;
        public AgentPaymentData Data
        {
            get { return _Data; }
            set { _Data = value; }
        }
    }
    /// <summary>
    /// 接收返回包
    /// </summary>
    public class AgentPaymentDataReturn 
    {
        /// <summary>
        /// NWRespCode and NWErrMsg carry the gateway's result as text; no code value is interpreted
        /// in this file.
        /// </summary>
        private string _NWRespCode;
        public string NWRespCode
        {
            get { return _NWRespCode; }
            set { _NWRespCode = value; }
        }
        private string _NWErrMsg;
        public string NWErrMsg
        {
            get { return _NWErrMsg; }
            set { _NWErrMsg = value; }
        }
        /// <summary>
        /// Record has no initializer, so it stays null, not an empty list, unless a value is
        /// assigned.
        /// </summary>
        private List<RecordRet> _Record;
        public List<RecordRet> Record
        {
            get { return _Record; }
            set { _Record = value; }
        }

    }

    public class RecordRet
    {
        /// <summary>
        /// Each returned record holds only a message string.
        /// </summary>
        private string _Msg;
        public string Msg
        {
            get { return _Msg; }
            set { _Msg = value; }
        }

    }
}

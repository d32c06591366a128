namespace WyglClass.HumanResource
{
    /// <summary>
    /// 差旅详情url参数（ WyglDemInfo发送信息 ）
    /// WyglDemInfo.InvoiceTitle = 'tripDetailUrl?companyId=xxx&sessionId=xxx&userId=xxx&channel=xxx&deviceType=x&version=x';
    /// </summary>
    public class tripDetailUrl
    {
        /// <summary> 必填：公司代码/法人公司代码（vpb②换取access_token时公司代码，获取员工数据即法人公司代码） </summary>
        public string companyId { get; set; }
        /// <summary> 必填：②换取access_token</summary>
        public string sessionId { get; set; }
        /// <summary> 必填：用户工号</summary>
        public string userId { get; set; }
        /// <summary> 必填： 渠道号（原项目里传制单人工号）  三者相等</summary>
        public string channel { get; set; }

        // 以下参数在项目中  不曾填写 2023-9-8 暂时不做处理
        /// <summary> 可选： 设备类型标识 1：PC端，2：H5，3：APP</summary>
        public string deviceType { get; set; }    // 不设置 默认是3
        /// <summary> 现有提供的链接：可不填</summary>
        public string version { get; set; }    // 可不填
        /// <summary> 政策公司代码：可不填</summary>
        public string policyCompanyCode { get; set; }    // 可不填
        /// <summary> 申请单号：可不填</summary>
        public string applyOrderNo { get; set; }    // 可不填

     
    }
}

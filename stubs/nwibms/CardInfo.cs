// Stand-in for the nwibms connector (IBMS building system): identity cards of a resident and the relations.
namespace nwibms
{
    public class CardInfo
    {
        public System.Data.DataTable QueryCardInfo(string customerCode)
        {
            return Building.Select(Building.CustomerTable, r => r["客户编码"].ToString() == customerCode || r["主客户编码"].ToString() == customerCode);
        }
    }
}

/*
 * Holds a square type ID together with a decimal balance through two plain read/write properties.
 */
namespace WyglClass.Charge
{
    public class SquareTypeIDEntity
    {
        private string SquareTypeID1;
        private decimal Balance1;
        public string SquareTypeID
        {
            get
            {
                return SquareTypeID1;
            }
            set
            {
                SquareTypeID1 = value;
            }
        }
        public decimal Balance
        {
            get
            {
                return Balance1;
            }
            set
            {
                Balance1 = value;
            }
        }
    }
}

// Stand-in for the bank side's accounts: the balance of each card/account number that a bank stand-in debits.
// A debit succeeds only when the account is known and holds the amount.
using System.Collections.Generic;

namespace BankGateways
{
    public class Ledger
    {
        public readonly Dictionary<string, decimal> Balances = new Dictionary<string, decimal>();

        /// <summary>Debits the account; returns null on success, else the bank's refusal text.</summary>
        public string Debit(string account, decimal amount)
        {
            decimal balance;
            if (amount <= 0) return "金额错误";
            if (!Balances.TryGetValue(account ?? "", out balance)) return "账户不存在";
            if (balance < amount) return "余额不足";
            Balances[account] = balance - amount;
            return null;
        }
    }
}

/*
 * Builds and runs one INSERT, UPDATE or DELETE statement for a single table from the parameters
 * collected on the instance, then optionally records it in the operation log. Callers fill
 * Parameters and its conditions, then call submit, which calls clareParameters after executing,
 * whether it succeeded or failed.
 */
using System.Collections.Generic;
using System.Data.SqlClient;
using BelleRia.Ado;
using BelleRia.Base;

namespace BelleRia
{
    /// <summary>
    /// Base of a class bound to one table: submit turns Parameters (column = parameter name without "@") into
    /// the INSERT, UPDATE or DELETE of TableName, restricted by Parameters' conditions. 100 = success.
    /// </summary>
    public partial class BusinessBase
    {
        private ParameterList parameters = new ParameterList();

        public BusinessBase() { }

        public BusinessBase(string tableName) { TableName = tableName; }

        public string TableName { get; set; }

        public ParameterList Parameters { get { return parameters; } }

        public int submit(OperatorType type) { return submit(type, LoggerType.None); }

        public int submit(OperatorType type, LoggerType logger)
        {
            List<string> cols = new List<string>();
            // Column names are the parameter names without the leading "@", so @Name and @Age give
            // Name and Age.
            foreach (SqlParameter p in Parameters.Items) cols.Add(p.ParameterName.TrimStart('@'));
            // With no conditions the where clause is just 1=1, and a Delete or Update affects
            // every row of the table.
            string where = " Where 1=1" + string.Concat(Parameters.Conditions.ToArray());
            string sql;
            switch (type)
            {
                case OperatorType.Delete:
                    sql = "Delete From " + TableName + where;
                    break;
                case OperatorType.Modify:
                case OperatorType.Update:
                case OperatorType.UPDATE:
                case OperatorType.update:
                    // Every parameter becomes a Set column, e.g. "Update T Set Name=@Name,Age=@Age
                    // Where 1=1" followed by the conditions.
                    sql = "Update " + TableName + " Set " + string.Join(",", cols.ConvertAll(c => c + "=@" + c).ToArray()) + where;
                    break;
                default:
                    // Add and every spelling of Insert land here and the conditions are not used,
                    // e.g. "Insert Into T (Name,Age) Values (@Name,@Age)".
                    sql = "Insert Into " + TableName + " (" + string.Join(",", cols.ToArray()) + ") Values (" + string.Join(",", cols.ConvertAll(c => "@" + c).ToArray()) + ")";
                    break;
            }
            ReturnCode rc = DataSource.Execute(sql, Parameters);
            // Only a successful statement is logged, with the operation, table and where clause
            // but not the values.
            if (rc.Code > 0 && logger != LoggerType.None)
            {
                new SystemOperationLog().add(type + " " + TableName + where);
            }
            Parameters.clareParameters();
            // Execute gives 100 or a negative code here, so callers see 100 on success or the
            // failure code unchanged.
            return rc.Code > 0 ? 100 : rc.Code;
        }
    }
}

/*
 * Collects the SqlParameter objects of one statement in Items and WHERE fragments in Conditions,
 * for data-access code in this assembly to read. clareParameters empties both lists together, so
 * one instance can be reused for another statement.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace BelleRia.Base
{
    /// <summary>
    /// SQL parameters of one statement, and the conditions that BusinessBase.submit appends to its WHERE.
    /// </summary>
    public partial class ParameterList
    {
        internal readonly List<SqlParameter> Items = new List<SqlParameter>();
        internal readonly List<string> Conditions = new List<string>();

        public void addParameter(string name, SqlDbType type, int size, object value)
        {
            SqlParameter p = new SqlParameter(name, type);
            // A size of 0 leaves the driver's default; -1, as SystemOperationLog uses for Summary,
            // means a MAX-length column.
            if (size != 0) p.Size = size;
            // A null value becomes DBNull.Value, because a SqlParameter whose Value is null is
            // treated as not supplied.
            p.Value = value ?? DBNull.Value;
            Items.Add(p);
        }

        public void addParameter(string name, object value)
        {
            // With no explicit type, SqlParameter infers the type from the value's runtime type.
            Items.Add(new SqlParameter(name, value ?? DBNull.Value));
        }

        public void addConditions(string comb, string condition)
        {
            // Each fragment gets a leading space and its joining word, so ("AND", "A.X=1") becomes
            // " AND A.X=1", ready to append after an existing WHERE.
            Conditions.Add(" " + comb + " " + condition);
        }

        public void addConditions(StrComb comb, string condition)
        {
            // The enum member's name is upper-cased, so a member named And would produce "AND".
            addConditions(comb.ToString().ToUpper(), condition);
        }

        public void clareParameters()
        {
            Items.Clear();
            Conditions.Clear();
        }
    }
}

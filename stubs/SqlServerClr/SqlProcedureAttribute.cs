// Stand-in for SQL Server's CLR hosting attribute Microsoft.SqlServer.Server.SqlProcedureAttribute,
// which no package serves for net10.0. It only marks a method as a stored procedure; SQL Server, not
// this attribute, would do the calling.
using System;

namespace Microsoft.SqlServer.Server
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    public sealed class SqlProcedureAttribute : Attribute
    {
    }
}

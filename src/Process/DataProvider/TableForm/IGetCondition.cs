/*
 * IGetCondition builds a Condition from a user property; QueryBuilder supplies each query clause
 * as a string.
 */
using BLL.Security;

namespace BLL.Process.DataProvider.TableForm
{
    public interface IGetCondition
    {
        Condition GetCondition(UsersProperty prop, string selectExpression, string prefix);
    }

    public interface QueryBuilder
    {
        string With();
        string Select();
        string Table();
        string Where();
        string GroupBy();
    }
}

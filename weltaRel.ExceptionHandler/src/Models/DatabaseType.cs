/*
 * Names database engines with distinct sequential values; zero means Undefined.
 */
namespace weltaRel.ExceptionHandler.Models
{
    public enum DatabaseType
    {
        Undefined = 0,
        SqlServer = 1,
        PostgreSql = 2,
        MySql = 3
    }
}

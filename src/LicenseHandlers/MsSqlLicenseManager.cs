/*
 * Keeps licenses in a SQL Server table whose column names match the LicenseInfo property names in
 * Columns, and builds the create, select, insert and update statements from that list. Every query
 * goes through Execute, which opens a new connection per call, binds parameters from a LicenseInfo
 * by reflection, and passes the command to a delegate that produces the result. Lookups pass a
 * LicenseInfo with only the key fields set, so that it can serve as the holder for the parameters.
 */
using System;
using System.Data.SqlClient;
using System.Linq;
using Westwind.Utilities;

namespace Westwind.Licensing
{
    /// <summary>
    /// Keeps licenses in the Licenses table of a Microsoft SQL Server database.
    /// </summary>
    public class MsSqlLicenseManager : LicenseDataManager
    {
        /// <summary>
        /// The stored LicenseInfo properties, each a column of the Licenses table.
        /// </summary>
        private static readonly string[] Columns =
        {
            "SerialNumber", "Name", "Company", "Email", "ProductName", "ProductSku", "Version",
            "RegistrationDate", "ValidUntil", "LicensedUsers", "MaxActivations", "ActivationIds",
            "ReferenceId", "ReferenceId2", "IsRevoked"
        };

        public string ConnectionString { get; set; }

        public MsSqlLicenseManager(string connectionString = null)
        {
            ConnectionString = connectionString ?? LicenseConfiguration.Current.ConnectionString;
        }

        protected override void CreateStore()
        {
            // This table must stay in step with Columns, because every name there is bound and
            // read back by name. SQL Server raises an error if the table already exists, so this
            // runs only once.
            Execute(@"create table Licenses (
    SerialNumber nvarchar(50) not null primary key,
    Name nvarchar(200), Company nvarchar(200), Email nvarchar(200),
    ProductName nvarchar(200), ProductSku nvarchar(100), Version nvarchar(50),
    RegistrationDate datetime not null, ValidUntil datetime not null,
    LicensedUsers int not null, MaxActivations int not null, ActivationIds nvarchar(4000),
    ReferenceId nvarchar(200), ReferenceId2 nvarchar(200), IsRevoked bit not null)",
                null, cmd => cmd.ExecuteNonQuery());
        }

        protected override LicenseInfo FindLicense(string serialNumber)
        {
            return Execute("select * from Licenses where SerialNumber=@SerialNumber",
                new LicenseInfo { SerialNumber = serialNumber }, cmd =>
                {
                    using (var reader = cmd.ExecuteReader())
                    {
                        if (!reader.Read())
                            return null;

                        var license = new LicenseInfo();
                        // DBNull columns are skipped, which leaves their properties at default
                        // values. Other values are set by reflection, so each column's value must
                        // be assignable to its property's type.
                        foreach (var column in Columns.Where(c => !(reader[c] is DBNull)))
                            typeof(LicenseInfo).GetProperty(column).SetValue(license, reader[column]);
                        return license;
                    }
                });
        }

        protected override bool HasLicense(string email, string productSku)
        {
            return Execute("select count(*) from Licenses where Email=@Email and ProductSku=@ProductSku",
                new LicenseInfo { Email = email, ProductSku = productSku },
                cmd => Convert.ToInt32(cmd.ExecuteScalar()) > 0);
        }

        protected override void StoreLicense(LicenseInfo license, bool isNew)
        {
            // For example, the insert becomes "insert into Licenses (SerialNumber,Name,...) values
            // (@SerialNumber,@Name,...)". The update rewrites every column, SerialNumber included,
            // in the row that has the same serial.
            var sql = isNew
                ? "insert into Licenses (" + string.Join(",", Columns) + ") values (@" + string.Join(",@", Columns) + ")"
                : "update Licenses set " + string.Join(",", Columns.Select(c => c + "=@" + c)) + " where SerialNumber=@SerialNumber";
            Execute(sql, license, cmd => cmd.ExecuteNonQuery());
        }

        /// <summary>
        /// Runs the command with a parameter for each column of the license that the SQL names.
        /// </summary>
        private T Execute<T>(string sql, LicenseInfo license, Func<SqlCommand, T> run)
        {
            using (var connection = new SqlConnection(ConnectionString))
            using (var command = new SqlCommand(sql, connection))
            {
                // Only the columns whose "@" name appears in the SQL are bound. A null property
                // becomes DBNull.Value so that SQL Server receives NULL rather than a missing
                // parameter.
                foreach (var column in Columns.Where(c => sql.Contains("@" + c)))
                    command.Parameters.AddWithValue("@" + column,
                        typeof(LicenseInfo).GetProperty(column).GetValue(license) ?? DBNull.Value);

                // The connection opens after binding, and the using blocks dispose it as soon as
                // run returns, so run must finish reading before it returns, as FindLicense does
                // inside its reader block.
                connection.Open();
                return run(command);
            }
        }
    }
}

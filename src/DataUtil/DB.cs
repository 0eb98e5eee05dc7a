using System;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using MinoTia.Tracing;

namespace MinoTia.Security.Authorization.DataUtil
{
    /// <summary>
    /// Runs the authorization database's stored procedures on the "Authorization" connection
    /// string of App.config.
    /// </summary>
    public class DB
    {
        private readonly string connectionString = ConfigurationManager.ConnectionStrings["Authorization"].ConnectionString;

        /// <summary>
        /// Runs one stored procedure. The parameters are taken off the command afterwards, so the
        /// caller may send the same objects again.
        /// </summary>
        public void ExecuteNonQuery(string storedProcedure, params SqlParameter[] parameters)
        {
            DateTime timeEntered = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled) IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), timeEntered);
            try
            {
                using (SqlConnection connection = new SqlConnection(connectionString))
                using (SqlCommand command = new SqlCommand(storedProcedure, connection))
                {
                    command.CommandType = CommandType.StoredProcedure;
                    command.Parameters.AddRange(parameters);
                    try
                    {
                        connection.Open();
                        command.ExecuteNonQuery();
                    }
                    finally
                    {
                        command.Parameters.Clear();
                    }
                }
            }
            finally
            {
                if (IWTrace.IsExitEnabled) IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, timeEntered);
            }
        }
    }
}

using System;
using System.Data.Common;

namespace Renronia.Data
{
    [CLSCompliant(true)]
    public abstract class DbConnectionFactory : IDbConnectionFactory
    {        
        /// <summary>
        /// Creates a database connection.
        /// </summary>
        /// <returns></returns>
        public abstract DbConnection CreateConnection();

        /// <summary>
        /// Properly disposes the supplied connection.
        /// </summary>
        /// <param name="connection"></param>
        public virtual void DisposeConnection(DbConnection connection)
        {
            // Callers release connections through here so an override can do more than Dispose.
            connection.Dispose();
        }

        /// <summary>
        /// Create a connection in an asynchronous fashion
        /// </summary>
        /// <param name="callback"></param>
        /// <param name="stateObject"></param>
        /// <returns></returns>
        public virtual IAsyncResult BeginCreateConnection(AsyncCallback callback, object stateObject)
        {
            // Runs CreateConnection on a thread-pool thread; the connection, or any exception it
            // threw, comes back through EndInvoke on this delegate.
            AsyncCreateConnectionCaller caller = new AsyncCreateConnectionCaller(this.CreateConnection);
            return caller.BeginInvoke(callback, stateObject);
        }

        /// <summary>
        /// Not implemented in base class.
        /// </summary>
        /// <returns></returns>
        public virtual DbDataAdapter CreateDataAdapter()
        {
            // Returns null unless overridden, so callers must check the result.
            return null;
        }

        /// <summary>
        /// Not implemented in base class.
        /// </summary>
        /// <returns></returns>
        public virtual DbParameter CreateParameter()
        {
            return null;
        }
    }
}

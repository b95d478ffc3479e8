// Stand-in for the Analysis Services Tabular management library (TOM), namespace
// Microsoft.AnalysisServices.Tabular: the server connection and its databases. No Analysis Services
// server can be had here, so the "server" is kept in memory, one per connection string, for the life
// of the process: Database.Update stores a database there, Server.Update stores the list after a Drop,
// and a later Connect with the same connection string finds them again. Nothing is processed and no
// data is loaded; Execute runs no script.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.AnalysisServices.Tabular
{
    public class Server : IDisposable
    {
        private static readonly Dictionary<string, List<Database>> store = new Dictionary<string, List<Database>>();

        private string connectionString;

        public Server()
        {
            Databases = new DatabaseCollection(this);
        }

        public DatabaseCollection Databases { get; private set; }

        public void Connect(string connectionString)
        {
            this.connectionString = connectionString;
            Databases = new DatabaseCollection(this);
            lock (store)
            {
                if (store.TryGetValue(connectionString, out var stored))
                {
                    stored.ForEach(d => Databases.Add(d));
                }
            }
        }

        /// <summary>Keeps the databases of this connection as they are now (after a Drop, for example).</summary>
        public void Update()
        {
            if (connectionString == null)
            {
                return;
            }
            lock (store)
            {
                store[connectionString] = Databases.ToList();
            }
        }

        public Microsoft.AnalysisServices.XmlaResultCollection Execute(string command)
        {
            return new Microsoft.AnalysisServices.XmlaResultCollection();
        }

        internal void Save(Database database)
        {
            if (connectionString == null)
            {
                return;
            }
            lock (store)
            {
                if (!store.TryGetValue(connectionString, out var stored))
                {
                    store[connectionString] = stored = new List<Database>();
                }
                if (!stored.Contains(database))
                {
                    stored.Add(database);
                }
            }
        }

        /// <summary>Nothing is held open, so there is nothing to close.</summary>
        public void Dispose()
        {
        }
    }

    public class Database : NamedObject
    {
        internal Server Server { get; set; }

        public string ID { get; set; }

        public int CompatibilityLevel { get; set; }

        public Microsoft.AnalysisServices.StorageEngineUsed StorageEngineUsed { get; set; }

        public Model Model { get; set; }

        /// <summary>Stores the database and its model on the server it was added to.</summary>
        public void Update(Microsoft.AnalysisServices.UpdateOptions options)
        {
            Server?.Save(this);
        }

        /// <summary>Removes the database from its server's list; Server.Update keeps the change.</summary>
        public void Drop(Microsoft.AnalysisServices.DropOptions options)
        {
            Server?.Databases.Remove(this);
        }
    }

    public class DatabaseCollection : NamedCollection<Database>
    {
        private readonly Server server;

        internal DatabaseCollection(Server server)
        {
            this.server = server;
        }

        public Database FindByName(string name)
        {
            return Find(name);
        }

        protected override void InsertItem(int index, Database item)
        {
            base.InsertItem(index, item);
            item.Server = server;
        }
    }
}

namespace EC.Data.Sql.Base
{
    using System;
    using System.Transactions;
    using System.Data.Entity;

    /// <summary>
    /// Base transactional inherited db context object
    /// </summary>
    public abstract class TransactionalDbContext : DbContext
    {
        #region Delegates

        public delegate void OnSaveChangingEventHandler(object sender, EventArgs e);

        public delegate void OnSaveChangedEventHandler(object sender, EventArgs e);

        public delegate void OnSaveComplatedEventHandler(object sender, EventArgs e);

        #endregion

        /// <summary>
        /// Optional constructor overload for connection string object. 
        /// </summary>
        protected TransactionalDbContext(string connectionString)
            : base(connectionString)
        {
        }

        /// <summary>
        /// Optional constructor overload for dbconnection object.
        /// </summary>
        protected TransactionalDbContext(System.Data.Common.DbConnection connection = null)
            : base(connection, true)
        {
            // Without proxies, lazy loading cannot run even though it is switched on, so related
            // data must be loaded explicitly.
            Configuration.ProxyCreationEnabled = false;
            Configuration.LazyLoadingEnabled = true;
        }

        protected TransactionalDbContext()
        {
            Configuration.ProxyCreationEnabled = false;
            Configuration.LazyLoadingEnabled = true;
        }

        /// <summary>
        /// Event raised before a save changes call.
        /// </summary>
        public event OnSaveChangingEventHandler OnSaveChanging = null;

        /// <summary>
        /// Event raised after a save changes call.
        /// </summary>
        public event OnSaveChangedEventHandler OnSaveChanged = null;

        /// <summary>
        /// Event raised after a save has been called. For post-processing operations.
        /// </summary>
        public event OnSaveComplatedEventHandler OnSaveComplated = null;

        /// <summary>
        /// Overidden Savechanges call performs two savechanges calls wrapped in trasactions.
        /// Events OnSaveChanging and OnSaveChanged are raised in between the SaveChanges calls.
        /// Use OnSaveComplated for results.
        /// </summary>
        public override int SaveChanges()
        {
            // Handlers run before any transaction opens, so changes they make to tracked entities
            // are written by the first pass.
            if (this.OnSaveChanging != null)
            {
                this.OnSaveChanging(this, new EventArgs());
            }

            // Only the first pass's count is returned; rows written by the second pass are not
            // included.
            int numOfrecords = 0;

            // Each pass gets its own scope, so the first pass stays committed even if the second
            // one throws.
            using (TransactionScope scope = new TransactionScope())
            {
                numOfrecords = base.SaveChanges();
                scope.Complete();
            }

            // Runs after the first commit, so generated identity keys are already filled in;
            // changes made here are saved by the second pass.
            if (this.OnSaveChanged != null)
            {
                this.OnSaveChanged(this, new EventArgs());
            }

            // Second pass saves whatever OnSaveChanged handlers added or changed; with nothing
            // pending it writes no rows.
            using (TransactionScope scope = new TransactionScope())
            {
                base.SaveChanges();
                scope.Complete();
            }

            // Raised after both commits, so handlers can see the final saved state.
            if (this.OnSaveComplated != null)
            {
                this.OnSaveComplated(this, new EventArgs());
            }

            // Subscribers are cleared after every successful save, so handlers fire for one save
            // only and must be attached again. If a pass throws, this is skipped and they stay
            // attached.
            this.OnSaveChanging = null;
            this.OnSaveChanged = null;
            this.OnSaveComplated = null;

            return numOfrecords;
        }
    }
}

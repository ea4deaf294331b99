/*
 * Provides the common Entity Framework Core context for content repositories. It keeps
 * process-wide registries of context types and schema state, maps repository schemas to concrete
 * content types, and stamps and saves ContentBase entities. Create returns a context from the
 * service environment or compiles a "GeneratedContext" type once per repository name.
 * OnModelCreating fills initializedSchemas with one entry per schema under the key
 * "repository.schema". Set, GetEntityType and GetContent read those entries to turn a base type
 * into its concrete entity type. The save paths and the change-tracker handlers both run
 * checkValues, so keys, dates, user data and files are settled before SaveChanges writes them.
 */
using Elvavex.Common;
using Elvavex.Contents.CodeGenerator;
using Elvavex.Contents.Events;
using Elvavex.Helpers;
using Elvavex.Persistency;
using Elvavex.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Internal;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Extensions.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;
using System.Threading.Tasks;
using static Microsoft.EntityFrameworkCore.DbLoggerCategory.Database;
namespace Elvavex.Contents
{
    /// <summary>
    /// 
    /// içerik depoları arasında hitap kolaylığı sağlar..
    /// 
    /// </summary>
    public abstract class RepositoryDbContext : DbContext, IKeyService<string>
    {
        /// <summary>
        /// Varsayılan komut zaman aşımı (saniye)
        /// </summary>
        public static int DefaultCommandTimeout = 120;

        /// <summary>
        /// Detaylı hataları etkinleştir
        /// </summary>
        public static bool EnableDetailedErrors = true;
        /// <summary>
        /// Maps a repository name to its compiled context type. Create reads and fills it while
        /// holding a lock on this dictionary, so concurrent calls compile each name at most once
        /// per process.
        /// </summary>
        internal static Dictionary<string, Type> contexts = new Dictionary<string, Type>();
        /// <summary>
        /// Shared by all contexts and locked on itself by its writers. Schema entries use the key
        /// "repository.schema", for example "shop.Product". The key "repository_" (for example
        /// "shop_") holds null and marks that the repository's internal schema table was checked,
        /// so readers must skip null values.
        /// </summary>
        internal static Dictionary<string, InitializedSchema> initializedSchemas = new Dictionary<string, InitializedSchema>();
        /// <summary>
        /// category semasına özel sabit bir isim
        /// </summary>
        public const string ContentCategorySchemaName = "__ContentCategory";
        /// <summary>
        /// Kaydedilişm , tipleri ile birlikte veritabnı context tiplri.
        /// </summary>
        public static IReadOnlyDictionary<string, Type> ContextTypes => contexts;
        /// <summary>
        /// Database de initialize yapılmış tipler. 
        /// SchemaName => InitializedSchema
        /// </summary>
        public static IReadOnlyDictionary<string, InitializedSchema> InitializedSchemas => initializedSchemas;
        /// <summary>
        /// context saniüzerine her yeni içerik için user uuid üretmek için kullanılır
        /// </summary>
        public static Func<ContentBase, string> OnGetUserUUID { get; set; }
        /// <summary>
        /// Depo üstüne bilgilendirme yapmak için e.x. ileri seviye log
        /// </summary>
        public static Action<RepositoryDbContext, EventData> OnLog { get; set; }
        /// <summary>
        /// Çalışmakta olan repository name
        /// </summary>
        protected virtual string repositoryName { get; set; }
        /// <summary>
        /// İçerik servisi ayarları
        /// </summary>
        protected internal ContentServiceOptions contentOptions = null;
        /// <summary>
        /// context inşa edilirken otomatik tüm schemaul içerik iy legili değerleri düzenlemek için 
        /// </summary>
        protected IEnumerable<ISchemaConfigureService> schemaConfigureServices;
        /// <summary>
        /// Set at the start of initialize, before any schema work. A nested call to Set or save
        /// made while initialize runs therefore does not start initialize again.
        /// </summary>
        protected bool initialized = false;
        protected RepositoryDbContext(string repositoryName)
        {
            this.repositoryName = repositoryName;
            // Options fall back to defaults when none are registered. schemaConfigureServices is
            // read later by OnModelCreating.
            contentOptions = Environment.GetService<ContentServiceOptions>() ?? new ContentServiceOptions();
            schemaConfigureServices = Environment.GetService<IEnumerable<ISchemaConfigureService>>();
            // The handlers are attached before initialize runs, so entities tracked during schema
            // setup raise them too. Dispose detaches these two tracker handlers.
            ChangeTracker.StateChanged += this.ChangeTracker_StateChanged;
            ChangeTracker.Tracked += this.ChangeTracker_Tracked;
            SavingChanges += this.RepositoryDbContext_SavingChanges;
            // Because initialize runs inside the constructor, creating a context can already query
            // and write the repository's schema tables.
            initialize();
        }
        /// <summary>
        /// Sets no options, handlers or initialization state. Create fills contentOptions for such
        /// instances, and Set and save call initialize lazily when it has not run.
        /// </summary>
        protected RepositoryDbContext()
        {
        }
        private void RepositoryDbContext_SavingChanges(object sender, SavingChangesEventArgs e)
        {
            var changedEntities = ChangeTracker.Entries().Where(it => it.Entity is ContentBase && (it.State == EntityState.Added || it.State == EntityState.Modified));
            foreach (var entry in changedEntities)
            {
            }


        }
        /// <summary>
        /// Runs each time the tracker starts tracking an entity. Only ContentBase items are stamped
        /// and passed on as content events.
        /// </summary>
        private void ChangeTracker_Tracked(object sender, EntityTrackedEventArgs e)
        {

            if (e.Entry.Entity is ContentBase content)
            {
                // A true IsDummy survives only when the entity did not come from a query and its
                // entry is still Detached; any other tracked state clears it. Because this runs
                // before checkValuesWithType, a second pass over an entity that save just added
                // does not draw another Sequence.
                if (content.IsDummy) content.IsDummy = !e.FromQuery && e.Entry.State == EntityState.Detached;
                // checkValues also runs on this path, so entities attached without save still get
                // their repository, UUID, dates and user data.
                if (e.Entry.State == EntityState.Added || e.Entry.State == EntityState.Modified) checkValuesWithType(content);
                // Events are raised only for schemas registered for this context's repository. For
                // example, content of schema "Product" in "shop" needs an entry under
                // "shop.Product".
                var initSchema = initializedSchemas.GetValue(repositoryName + "." + content.SchemaName, null);
                if (initSchema != null)
                    Environment.GetService<ContentEventService>().ProcessEvent(this, new ContentEventArgs(e));

            }

        }
        /// <summary>
        /// Runs whenever EF moves a tracked entry to a new state. Only ContentBase items are
        /// processed.
        /// </summary>
        private void ChangeTracker_StateChanged(object sender, EntityStateChangedEventArgs e)
        {
            if (e.Entry.Entity is ContentBase content)
            {
                if (e.NewState == EntityState.Modified) checkValuesWithType(content);
                // A move from Added or Modified to Unchanged happens once SaveChanges has accepted
                // the entry, so the content is no longer treated as new.
                if (e.NewState == EntityState.Unchanged && (e.OldState == EntityState.Added || e.OldState == EntityState.Modified)) content.IsDummy = false;
                var initSchema = initializedSchemas.GetValue(repositoryName + "." + content.SchemaName, null);
                if (initSchema != null)
                    Environment.GetService<ContentEventService>().ProcessEvent(this, new ContentEventArgs(e));

            }
        }

        /// <summary>
        /// Depo adına göre bir repository context yaratır
        /// </summary>
        /// <param name="repositoryName"></param>
        /// <returns></returns>
        public static RepositoryDbContext Create(string repositoryName)
        {
            // Blank or null names are rejected before any service lookup or code generation.
            if (string.IsNullOrWhiteSpace(repositoryName)) throw new ArgumentException("Repository name is required.", nameof(repositoryName));
            // A context registered under this name in the service environment takes priority, and
            // nothing is generated in that case.
            var context = Environment.GetService<RepositoryDbContext>(repositoryName);
            if (context == null)
            {
                // Hazır inşa edilmiş Repository context i var mı?
                lock (RepositoryDbContext.contexts)
                {
                    // Looking up and adding while holding the lock means two threads asking for a
                    // new name share a single generated type.
                    var contextType = contexts.GetValue(repositoryName, null);


                    if (contextType == null)
                    {
                        //RepostioryContext Classı jenerete edilip kaydedilir.
                        var generator = new RepositoryCodeGenerator();
                        // The generated assembly must contain a type named "GeneratedContext".
                        // Otherwise First throws InvalidOperationException and nothing is cached
                        // for that name.
                        var assembly = generator.GenerateAssembly(repositoryName, s => null, null);
                        contextType = assembly.GetTypes().First(it => it.Name == "GeneratedContext");
                        contexts.Add(repositoryName, contextType);
                    }

                    // The generated type needs a public parameterless constructor. Each call
                    // returns a new instance that the caller must dispose.
                    context = (RepositoryDbContext)Activator.CreateInstance(contextType);
                    // This covers contexts whose constructor did not set options, such as those
                    // built through the protected parameterless base constructor.
                    if (context.contentOptions == null) context.contentOptions = Environment.GetService<ContentServiceOptions>() ?? new ContentServiceOptions();
                }
            }
            return context;
        }


        /// <summary>
        /// Depo için işlem gerçekleştirir action true dönerse commit eder aksi durumda, hata çıkartırsa eğer rollback eder.
        /// </summary>
        /// <param name="repositoryName"></param>
        /// <param name="action"></param>
        /// <exception cref="ArgumentException"></exception>
        public static void UsingTransaction(string repositoryName, Func<RepositoryDbContext, IDbContextTransaction, bool> action)
        {
            // The context is created and disposed within this call, and the action receives both
            // the context and the open transaction.
            if (string.IsNullOrWhiteSpace(repositoryName)) throw new ArgumentException("Repository name is required.", nameof(repositoryName));
            using (var ctx = RepositoryDbContext.Create(repositoryName))
            {
                // The transaction is started on the context's own connection, so SaveChanges
                // inside the action joins it.
                var transaction = ctx.Database.BeginTransaction();
                try
                {

                    // Commit happens only when the action returns true. A false result issues
                    // neither Commit nor an explicit Rollback, and the using block then disposes
                    // the context.
                    if (action.Invoke(ctx, transaction))
                        transaction.Commit();
                }
                catch (Exception)
                {
                    // Any exception from the action or from Commit triggers a rollback, and the
                    // bare throw keeps the original stack trace.
                    transaction.Rollback();
                    throw;
                }
            }
        }

        /// <summary>
        /// Depo için işlem gerçekleştirir action true dönerse commit eder aksi durumda, hata çıkartırsa eğer rollback eder.
        /// </summary>
        /// <param name="repositoryName"></param>
        /// <param name="action"></param>
        /// <exception cref="ArgumentException"></exception>
        public static async Task UsingTransactionAsync(string repositoryName, Func<RepositoryDbContext, IDbContextTransaction, Task<bool>> action)
        {
            // Follows the same rules as UsingTransaction, with the transaction start, the action,
            // Commit and Rollback all awaited.
            if (string.IsNullOrWhiteSpace(repositoryName)) throw new ArgumentException("Repository name is required.", nameof(repositoryName));
            using (var ctx = RepositoryDbContext.Create(repositoryName))
            {
                var transaction = await ctx.Database.BeginTransactionAsync();
                try
                {

                    if (await action.Invoke(ctx, transaction))
                        await transaction.CommitAsync();
                }
                catch (Exception)
                {
                    await transaction.RollbackAsync();
                    throw;
                }
            }
        }

        /// <summary>
        /// Belirtilen ön eklenti, son eklenti ve uzunluk bilgisine göre bir sonraki sıra numarasını SQL LIKE kullanarak alınır.
        /// </summary>
        /// <param name="prefix">Sıra numarasının başındaki ön eklenti</param>
        /// <param name="suffix">Sıra numarasının sonundaki son eklenti</param>
        /// <param name="length">Sadece sayıyı içeren uzunluk</param>
        /// <param name="property">Sıra numarasını temsil eden özellik</param>
        /// <returns>Bir sonraki sıra numarası</returns>
        public string GetNextSequence<TEntity>(string prefix, string suffix, int length, Expression<Func<TEntity, string>> property) where TEntity : ContentBase
        {
            // Builds a SQL Server LIKE pattern with one [0-9] class per digit. For example, prefix
            // "INV-", suffix "/A" and length 4 give "INV-[0-9][0-9][0-9][0-9]/A". Any %, _ or [ in
            // the prefix or suffix is passed through as pattern syntax.
            string pattern = "";
            for (int i = 0; i < length; i++)
            {
                pattern += "[0-9]";
            }
            pattern = prefix + pattern + suffix;

            var lambda = property.Compile();
            // property must be a direct member access such as it => it.Code. Any other body fails
            // this cast with InvalidCastException.
            var member = (PropertyInfo)((MemberExpression)property.Body).Member;
            var parameter = Expression.Parameter(typeof(TEntity));
            var likeMethod = typeof(DbFunctionsExtensions).GetMethod("Like", new Type[] { typeof(DbFunctions), typeof(string), typeof(string) });
            // Builds it => EF.Functions.Like(it.Member, pattern) as an expression tree so that the
            // filter runs in SQL rather than in memory.
            var likeFilter = Expression.Lambda<Func<TEntity, bool>>(Expression.Call(null, likeMethod, Expression.Property(null, typeof(EF).GetProperty("Functions")), Expression.Property(parameter, member), Expression.Constant(pattern)), parameter);
            // Every match has the same prefix, digit count and suffix, so the greatest string also
            // holds the greatest number. A descending sort with Take(1) therefore returns the last
            // number used.
            var entities = this.Set<TEntity>()
                .Where(likeFilter)
                .OrderByDescending(Expression.Lambda<Func<TEntity, string>>(Expression.Property(parameter, member), parameter))
                .Take(1).Select(Expression.Lambda<Func<TEntity, string>>(Expression.Property(parameter, member), parameter));
            var lastSequence = entities.FirstOrDefault();
            var sequence = 1;
            if (lastSequence != null)
            {
                // Reads length characters starting right after the prefix. For example,
                // "INV-0042/A" gives Substring(4, 4) = "0042", which becomes 42 and then 43.
                sequence = Convert.ToInt32(lastSequence.Substring(prefix.Length, length)) + 1;
            }
            // With no match the result is "INV-0001/A". With length 4, 9999 + 1 gives 10000, which
            // PadLeft leaves at five digits; that value no longer fits the four-digit pattern, so
            // later calls do not see it.
            var newSequence = prefix + sequence.ToString().PadLeft(length, '0') + suffix;
            return newSequence;
        }

   

        /// <summary>
        /// Entiyi kaydeder.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <param name="saveChanges"></param>
        public void Save<T>(T entity, bool saveChanges = true, Action<T> initBeforeSave = null) where T : ContentBase
        {
            // save runs checkValues, then the optional initBeforeSave callback, and then attaches
            // the entity to the change tracker.
            save(entity, initBeforeSave);

            // Passing saveChanges as false lets a caller attach several entities and write them
            // all with one SaveChanges.
            if (saveChanges)
                SaveChanges();
        }

        /// <summary>
        /// ef context dışında db den instance oluşturup kaydeder. detached içerikler için.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <param name="includes"></param>
        public void SaveDetached<T>(T entity, params Expression<Func<T, IEnumerable>>[] includes) where T : ContentBase
        {
            // The stored row is looked up by UUID, and the query goes through the overridden
            // Set<T>, so it reaches the concrete entity set.
            var originalItem = this.Set<T>().FirstOrDefault(it => it.UUID == entity.UUID);
            if (originalItem != null)
            {
                // Scalar values from the detached object are copied onto the tracked instance.
                // Only properties whose values differ become Modified.
                this.Entry(originalItem)
                    .CurrentValues
                    .SetValues(entity);
                // SetValues copies the detached date over the one stamped when the item turned
                // Modified, so a changed item is stamped again.
                if (this.Entry(originalItem).State == EntityState.Modified) originalItem.UtcLastModificationDate = DateTime.UtcNow;
            }
            else
                save(entity, null);

            // Each include returns a collection of related items from the detached graph. Every
            // element is saved with its own SaveDetached call.
            if (includes != null)
            {
                // The second slot stays null, so the nested SaveDetached calls get no includes,
                // and the recursion goes one level deep.
                var param = new object[2];
                foreach (var include in includes)
                {
                    Type recordType = null;
                    foreach (var iEntity in include.Compile()(entity))
                    {
                        // The element type is taken from the first element of each collection and
                        // reused for the rest, so a mixed collection is dispatched as that first
                        // type.
                        if (recordType == null) recordType = iEntity.GetType();
                        param[0] = iEntity;
                        ReflectionHelper.InvokeGeneric(typeof(RepositoryDbContext), this, new Type[] { recordType }, "SaveDetached", ref param);
                    }
                }
            }

        }
        /// <summary>
        /// asenkron işlem ile entiyi kaydeder
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="entity"></param>
        /// <param name="saveChanges"></param>
        /// <returns></returns>
        public async Task SaveAsync<T>(T entity, bool saveChanges = true,  Action<T> initBeforeSave = null) where T : ContentBase
        {
            // save itself runs synchronously, including any file saves in checkValues. Only
            // SaveChangesAsync is awaited.
            save(entity, initBeforeSave);
          
            if (saveChanges)
                await SaveChangesAsync();
        }


        /// <summary>
        /// save uses this for detached entities that are no longer new. It copies the values onto
        /// the stored instance when the UUID exists and adds the entity otherwise.
        /// </summary>
        private void updateDetached<T>(T entity) where T : ContentBase
        {
            var dbEntity = this.Set<T>().FirstOrDefault(it => it.UUID == entity.UUID);
            if (dbEntity != null)
            {
                this.Entry(dbEntity)
                    .CurrentValues
                    .SetValues(entity);
            }
            else
                this.Add(entity);
        }
        /// <summary>
        /// Calls checkValues&lt;T&gt; through reflection with the runtime type, so the Set&lt;T&gt;
        /// queries inside it target the concrete entity rather than ContentBase.
        /// </summary>
        protected virtual void checkValuesWithType(ContentBase entity, bool setChanged = true)
        {
            var param = new object[] { entity, setChanged };
            ReflectionHelper.InvokeGeneric(typeof(RepositoryDbContext), this, new Type[] { entity.GetType() }, "checkValues", ref param);
        }
        /// <summary>
        /// Fills and checks the standard content fields. It runs from save and again from the
        /// tracker handlers, so each step must give the same result when repeated.
        /// </summary>
        protected virtual void checkValues<T>(T entity, bool setChanged = true) where T : ContentBase
        {

            // An empty Repository takes the context's name. A different non-empty name throws on
            // the next line, which stops a context from writing another repository's content.
            if (String.IsNullOrEmpty(entity.Repository)) entity.Repository = this.repositoryName;
            if (entity.Repository != this.repositoryName) throw new Exception($"Contente schema {entity.Repository} is differnet from context repository {this.repositoryName}");
            // Only a missing UUID is generated, so a UUID set earlier is kept.
            if (String.IsNullOrEmpty(entity.UUID)) entity.UUID = new UUIDGenerator().GetBase32UniqueId(16);
            // Dates within ten days of DateTime.MinValue count as unset, for example
            // default(DateTime), and are replaced with the current UTC time.
            if (entity.UtcCreationDate < DateTime.MinValue.AddDays(10))
                entity.UtcCreationDate = DateTime.UtcNow;
            // When setChanged is true, as it is by default, each pass stamps the modification date
            // again.
            if (setChanged)
                entity.UtcLastModificationDate = DateTime.UtcNow;
            if (entity.IsDummy)
            {
                //Sequence numarası verilmemesi durumunda otomatik artan bir numara verilir.
                if (entity.Sequence.GetValueOrDefault() == 0)
                {
                    // Only new entities with an unset Sequence or 0 get a number, which is max + 1
                    // over the whole table. Two contexts saving at the same time can compute the
                    // same value.
                    entity.Sequence = this.Set<T>().Select(it => it.Sequence).Max().GetValueOrDefault() + 1;
                }
            }
            // UserId is overwritten on every pass with the callback's result. It becomes null when
            // no callback is set.
            entity.UserId = OnGetUserUUID?.Invoke(entity);
            // A UserKey is generated only when it is blank and the type carries UserKeyAttribute.
            // The predicate reports whether another row, excluding this UUID, already holds the
            // candidate key.
            if (string.IsNullOrWhiteSpace(entity.UserKey))
            {
                var userK = ReflectionHelper.GetAttribute<UserKeyAttribute>(entity.GetType());
                if (userK != null)
                {
                    var generator = Environment.GetService<UserKeyGenerator>();
                    generator.Generate(entity, s => this.Set<T>().Where(it => it.UUID != entity.UUID && it.UserKey == s).Any());
                }
            }

            // Pending files are written through IFileContentService and the call blocks until each
            // one finishes. The list is then cleared so the next checkValues pass does not save
            // the same files again.
            if (entity.ContentFiles.Any())
            {
                var fileService = Environment.GetService<Elvavex.Persistency.IFileContentService>();
                foreach (var file in entity.ContentFiles)
                {
                    AsyncHelper.RunSync(fileService.SaveFileAsync(entity, file));
                }
                entity.ContentFiles.Clear();
            }
        }
        private void save<T>(T entity, Action<T> initBeforeSave) where T : ContentBase
        {
            // Contexts built without the naming constructor reach initialize here.
            if (!initialized) initialize();
            // The state is read only after checkValues and the callback, so the branch below sees
            // the final field values.
            checkValues(entity);
            initBeforeSave?.Invoke(entity);
            var state = this.Entry(entity).State;

            var set = this.Set<T>();
            try
            {
                switch (state)
                {
                    // A new detached entity is inserted. A detached entity that is no longer new
                    // goes through updateDetached, which updates the stored row or adds one.
                    case EntityState.Detached:
                        if (entity.IsDummy)
                            set.Add(entity);
                        else
                            updateDetached(entity);
                        break;
                    // Update marks all properties of an unchanged tracked entity as modified.
                    // Added, Modified and Deleted entries are left as they are.
                    case EntityState.Unchanged:
                        set.Update(entity);
                        break;

                }
            }
            catch (Exception ex)
            {
                // The exception is written to the trace listeners and rethrown unchanged.
                System.Diagnostics.Trace.WriteLine(ex.ToString());
                throw;
            }
            // Reached only when attaching succeeded. A second save of the same object then takes
            // the update path instead of inserting it again.
            entity.IsDummy = false;
        }
        /// <summary>
        /// Shared by Dispose and DisposeAsync, so whichever runs first disposes the context and the
        /// other returns at once.
        /// </summary>
        private bool disposed = false;
        public override void Dispose()
        {
            // The event handlers are removed before the base dispose, so no handler runs on a
            // disposed context. A context from DI is disposed again by its container.
            if (disposed) return;
            // The flag is set before any teardown, so a re-entrant or repeated call stops at the
            // check above.
            disposed = true;
            ChangeTracker.StateChanged -= this.ChangeTracker_StateChanged;
            ChangeTracker.Tracked -= this.ChangeTracker_Tracked;
            base.Dispose();
        }
        /// <summary>
        /// Mirrors Dispose: the two tracker handlers are removed before the base context is
        /// disposed asynchronously.
        /// </summary>
        public override ValueTask DisposeAsync()
        {
            if (disposed) return ValueTask.CompletedTask;
            disposed = true;
            ChangeTracker.StateChanged -= this.ChangeTracker_StateChanged;
            ChangeTracker.Tracked -= this.ChangeTracker_Tracked;
            return base.DisposeAsync();
        }
        /// <summary>
        /// Repository i temsil eder.
        /// </summary>
        /// <returns></returns>
        public Repository GetRepository()
        {
            return new Repository(this.repositoryName).AsActual();
        }
        /// <summary>
        /// depo nun şemaları da dahil olmak üzere kullanılan diğer şemaların sql versiyon ve isimleri için.
        /// </summary>
        public DbSet<SchemaDbInfo> SchemaInfos { get; set; }

        /// <summary>
        /// Bir sıralayıcı interfaceden geliyor. optional kullanılıyor.
        /// </summary>
        public int Priority => 1;
        /// <summary>
        /// IKeyService kullanmak için.
        /// </summary>
        /// <param name="compareTo"></param>
        /// <returns></returns>
        public virtual int CompareKey(string compareTo) => (repositoryName ?? "").CompareTo(compareTo);


        /// <summary>
        /// Describes the table that links content to categories: the category folder, the category
        /// UUID and a free key. The column lengths match the SQL script in OnModelCreating, and a
        /// new Schema is built on every call.
        /// </summary>
        public static Schema GetContentCategorySchema(string repositoryName)
        {
            return new Schema(new Repository(repositoryName), ContentCategorySchemaName,
                              new Column[]
                              {
                              new Column { Name = "CategoryFolder", DataType = DataType.String, AllowNull = false, Length = 256 },
                              new Column { Name = "CategoryUUID", DataType = DataType.String, AllowNull = false, Length = 36 },
                              new Column { Name = "CategoryKey", DataType = DataType.String, Length = 256 }
                              });

        }
        public void CheckSchema<TEntity>()
        {

            // Only the main EntityType is compared, so calling this with a base type listed only
            // in AllTypes finds no entry and does nothing.
            var initializedData = initializedSchemas.Values.FirstOrDefault(it => it != null && it.EntityType == typeof(TEntity) && it.RepositoryName == repositoryName);
            if (initializedData != null && !initializedData.Initialized)
            {
                // The schema is reloaded by name and passed to InitializeSchema, which takes the
                // registry lock and marks the entry as initialized.
                var schema = new Schema(this.GetRepository(), initializedData.SchemaName).AsActual();
                this.InitializeSchema(schema);
            }
            
        }

        /// <summary>
        /// contextin başlangıcında db seed.
        /// </summary>
        private void initialize()
        {

            // bir repository contextini sadece 1 defa initialize etmesi için.
            if (!initialized)
            {
                lock (RepositoryDbContext.InitializedSchemas)
                {

                    // Set inside the lock and before any database work. Each instance therefore
                    // runs the setup at most once, even when the work below calls back into Set.
                    initialized = true;
                    if (contentOptions.InitializeSchemas)
                    {
                        // Names are taken from every registry entry, whatever its repository.
                        // initializeSchemaInternal then skips names that have no uninitialized
                        // entry under this repository's key.
                        var schemas = initializedSchemas.Values.Where(it => it != null && !String.IsNullOrEmpty(it.SchemaName)).Select(it => new Schema(GetRepository(), it.SchemaName).AsActual()).Where(it => it != null).ToArray();
                        initializeSchemaInternal(schemas);
                    }
                    // The category schema is registered once per repository, for example under
                    // "shop.__ContentCategory", with ContentCategory as its entity type, and is
                    // then created.
                    var key = repositoryName + "." + ContentCategorySchemaName;

                    if (!initializedSchemas.ContainsKey(key))
                    {
                        var schema = GetContentCategorySchema(repositoryName);
                        initializedSchemas.Add(key, new InitializedSchema { EntityType = typeof(ContentCategory), Initialized = false, RepositoryName = repositoryName, SchemaName = schema.Name });

                        initializeSchemaInternal(new Schema[] { schema });
                    }
                }
            }



        }
        /// <summary>
        /// Schema nın database e eşlenmesi için sadece kullanılır.
        /// </summary>
        /// <param name="schemas"></param>
        public virtual void InitializeSchema(params Schema[] schemas)
        {
            // Takes the same lock as initialize, so schema creation from different contexts never
            // interleaves.
            lock (initializedSchemas)
            {
                initializeSchemaInternal(schemas);
            }

        }

        protected virtual void initializeSchemaInternal(params Schema[] schemas)
        {

            // The key "repository_" marks the repository's internal setup and is kept apart from
            // the "repository.schema" keys.
            var key = repositoryName + "_";
            var databaseHelper = Environment.GetService<IDatabaseHelper>();
            if (!initializedSchemas.ContainsKey(key))
            {
                SchemaDbInfo repoSchema = null;
                try
                {
                    var q = SchemaInfos.Where(it => it.Name == key);

                    // First throws when no row exists, and the query itself fails when the schema
                    // table is missing. Either failure creates the internal schema, inserts a
                    // version 0 row and saves it.
                    repoSchema = q.First();
                    
                }
                catch (Exception)
                {
                    databaseHelper.CreateInternalSchema(repositoryName);
                    SchemaInfos.Add(new SchemaDbInfo { Name = key, Version = 0 });
                    SaveChanges();

                }

                // The null value records that this setup is done for the process, and later calls
                // skip it.
                initializedSchemas.Add(key, null);
            }

            if (schemas == null || !schemas.Any()) return;

            // yeni eklenen şemalar için database de resmi tablo oluşturma.
            var repository = new Repository(repositoryName).AsActual();
            // When the repository cannot be loaded, the method returns before any schema is
            // checked or saved.
            if (repository == null) return;
            foreach (var schema in schemas)
            {
                if (schema == null)
                {
                    continue;
                }
                key = repositoryName + "." + schema.Name;

                // Only names registered for this repository and not yet initialized are processed.
                // OnModelCreating or initialize must have added the entry first.
                var initialized = initializedSchemas.GetValue(key, null);
                if (initialized == null || initialized.Initialized)
                {
                    continue;
                }

                var schemaName = schema.Name;

                var repoSchema = SchemaInfos
                          .Where(it => it.Name == key)
                          .FirstOrDefault();


                // The database helper receives the stored info, or null for a new schema, and
                // returns the info to persist. A new row is added; an existing one is updated.
                var resultSchema = databaseHelper.CheckSchema(this, key, repoSchema, schema);
                if (repoSchema == null)
                    SchemaInfos.Add(resultSchema);
                else this.Update(resultSchema);

                // The flag lives in the shared registry, so other contexts in the process skip
                // this schema from now on.
                initialized.Initialized = true;

            }
            // A single SaveChanges writes all the schema info rows collected by the loop.
            SaveChanges();

        }
        /// <summary>
        /// Wraps the concrete set of T in a DescendantDbSet typed by its base B. The overridden
        /// Set&lt;TEntity&gt; calls this through reflection.
        /// </summary>
        public DescendantDbSet<B, T> Set<B, T>() where B : class where T : class, B
        {
            return new DescendantDbSet<B, T>(this.Set<T>());
        }

        /// <summary>
        /// Verilen tip için DbSet ini bulur.
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <returns></returns>
        public override DbSet<TEntity> Set<TEntity>()
        {
            // Every set lookup triggers initialize first, so a context made through the
            // parameterless constructor is prepared on first use.
            if (!initialized) initialize();
            // Looks for an entry of this repository whose AllTypes contains the requested type.
            // The registry is filled by OnModelCreating.
            var init = initializedSchemas.Values.FirstOrDefault(it => it?.RepositoryName == repositoryName && (it.AllTypes?.Contains(typeof(TEntity)) ?? false));
            // When the requested type is registered but is not the main entity type, the call is
            // redirected to Set<TEntity, EntityType>. For example, with AllTypes [Article,
            // NewsArticle], Set<Article>() returns a set over NewsArticle.
            if (init != null && init.EntityType != typeof(TEntity))
            {
                return (DbSet<TEntity>)ReflectionHelper.InvokeGeneric(typeof(RepositoryDbContext), this, new Type[] { typeof(TEntity), init.EntityType }, "Set");
            }
            else
                return base.Set<TEntity>();
        }
        /// <summary>
        /// context literal tipi için instance oluşturur.
        /// </summary>
        /// <typeparam name="TEntity"></typeparam>
        /// <returns></returns>
        public TEntity CreateContent<TEntity>()
        {
            // Builds the registered concrete type for TEntity. When no entry lists TEntity,
            // GetEntityType returns null and Activator.CreateInstance throws
            // ArgumentNullException.
            return (TEntity)Activator.CreateInstance(GetEntityType(typeof(TEntity)));
        }
        /// <summary>
        /// context a kayıtlı içerik tiplerinde istenen içerik tipi için conrete tip verir.
        /// </summary>
        /// <param name="baseType"></param>
        /// <returns></returns>
        public Type GetEntityType(Type baseType)
        {
            // Returns the main EntityType of the first entry for this repository that lists
            // baseType, or null. Asking with the concrete type itself also returns it, since it
            // appears in AllTypes.
            return initializedSchemas.Values.Where(it => it?.RepositoryName == repositoryName && (it.AllTypes?.Contains(baseType) ?? false)).Select(it => it.EntityType).FirstOrDefault();
        }

        /// <summary>
        /// Content i context e gelmemişse 
        /// DatabaseInfo dan bulur ve context e yükler.
        /// context e asla direk veritabanı üzerinden yükleme yapma.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="uuid"></param>
        /// <returns></returns>
        public T GetContent<T>(string uuid) where T : ContentBase => this.Set<T>().FirstOrDefault(it => it.UUID == uuid);

        /// <summary>
        /// Belirtilen şema ve uuid ye göre içeriği getirir.
        /// </summary>
        /// <param name="schemaName"></param>
        /// <param name="uuid"></param>
        /// <returns></returns>
        public ContentBase GetContent(string schemaName, string uuid)
        {
            if (!initialized) initialize();
            // The schema with this name in this context's repository is used.
            var initSchema = initializedSchemas.Values.FirstOrDefault(it => it != null && it.RepositoryName == repositoryName && it.SchemaName == schemaName);
            // An unknown schema name returns null instead of throwing.
            if (initSchema == null) return null;
            var param = new object[] { uuid };
            // Calls GetContent<T> with the schema's concrete entity type, so the lookup uses that
            // type's set.
            return (ContentBase)ReflectionHelper.InvokeGeneric(typeof(RepositoryDbContext), this, new Type[] { initSchema.EntityType }, "GetContent", ref param);

        }

        /// <summary>
        /// Veritabanı oluşduğunda eklenecek sql scriptlerini yazar kullanılmalı.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            // Burda Tüme register yaçılıyor.
            // Aşağıda tüm ContentBase classları Microsoft entityframeworkcore modülünün register bilgileri setleniyor.

            foreach (var configureService in schemaConfigureServices)
                configureService.OnConfigure(repositoryName);

            // Schema info is stored in the table "repository.__schema", keyed by Name, for example
            // "shop.__schema".
            modelBuilder.Entity<SchemaDbInfo>().ToTable(repositoryName + ".__schema").HasKey(it => it.Name);

            var schemaService = Environment.GetService<IPersistableService<Schema>>();
            var contentFactory = Environment.GetService<KeyDependencyFactory<ContentBase, string>>();
            // Loads every schema of the repository. For each one, the content types registered
            // under "repository.schema" are sorted in ascending order, with one entry per runtime
            // type.
            var schemas = schemaService.All(new Schema { RepositoryName = repositoryName, UUID = "*" }).Select(s => new { Schema = s, Key = $"{repositoryName}.{s.Name}", Contents = contentFactory.GetKeyServices($"{repositoryName}.{s.Name}", System.ComponentModel.ListSortDirection.Ascending).DistinctBy(it => it.GetType()) }).ToList();
            foreach (var s in schemas)
            {

                // Each model build overwrites the entry with Initialized set to false. The last
                // registered type becomes EntityType and all the types go into AllTypes.
                lock (initializedSchemas)
                    initializedSchemas.SetValue(s.Key, new InitializedSchema { RepositoryName = repositoryName, EntityType = s.Contents.LastOrDefault()?.GetType(), AllTypes = s.Contents.Select(it => it.GetType()).ToArray(), SchemaName = s.Schema.Name, Initialized = false });
            }

            //litepaldeki service sistemine benzeyen registirasyon sistemi.
            foreach (var s in schemas)
            {
                // The last registered content type is the one mapped to the schema's table.
                var contentType = s.Contents.LastOrDefault();
                if (contentType != null)
                {
                    var entityType = contentType.GetType();

                    // Looks up an IContentBuilder<T> service for each registered type, in
                    // registration order, and drops any that are missing.
                    var builders = s.Contents.Select(it => typeof(IContentBuilder<>).MakeGenericType(it.GetType())).Select(it => (IContentBuilder)Environment.GetService(it)).Where(it => it != null).ToList();

                    // When no type has a builder, the default builder for the main entity type
                    // maps the schema.
                    if (!builders.Any())
                    {
                        var builder = (IContentBuilder)Activator.CreateInstance(typeof(DefaultContentBuilder<>).MakeGenericType(entityType));
                        builder.OnModelCreating(this, modelBuilder, repositoryName, s.Schema, s.Key);
                    }
                    else
                    {
                        // A builder with RunBaseBuilders set to false cuts the chain before it.
                        // For example, with builders [A, B(false), C], start is 1, so B and C run
                        // and A is skipped. When no builder cuts the chain, all of them run.
                        var lastBuilder = builders.LastOrDefault(it => !it.RunBaseBuilders);
                        var start = lastBuilder == null ? 0 : builders.IndexOf(lastBuilder);
                        for (var i = start; i < builders.Count; i++)
                        {
                            var builder = builders[i];
                            builder.OnModelCreating(this, modelBuilder, repositoryName, s.Schema, s.Key);
                        }
                    }

                }
            }
            //ContentCategory için modelbuilder kuralları
            var categorySchema = GetContentCategorySchema(repositoryName);
            var categoryEntityType = typeof(ContentCategory);

            // A registered category builder replaces the inline mapping below, unless it is the
            // default builder.
            var categorySchBuilder = (IContentBuilder)Environment.GetService(typeof(IContentBuilder<>).MakeGenericType(categoryEntityType));
            if (categorySchBuilder != null && categorySchBuilder.GetType() != typeof(DefaultContentBuilder<ContentCategory>))
                categorySchBuilder.OnModelCreating(this, modelBuilder, repositoryName, categorySchema, repositoryName + "." + categorySchema.Name);
            else
            {

                var categoryBuilder = modelBuilder.Entity<ContentCategory>();
                // The composite key lets one content item sit in the same category under several
                // keys, and it also blocks duplicate links.
                categoryBuilder.HasKey(it => new { it.UUID, it.CategoryUUID, it.CategoryKey });
                // Inherited ContentBase members with no column in the category table are ignored.
                categoryBuilder
                    .ToTable(repositoryName + "." + ContentCategorySchemaName)
                    .Ignore(it => it.FolderName)
                    .Ignore(it => it.OriginalFolder)
                    .Ignore(it => it.OriginalRepository)
                    .Ignore(it => it.ParentFolder)
                    .Ignore(it => it.ParentUUID)
                    .Ignore(it => it.Published)
                    .Ignore(it => it.Repository)
                    .Ignore(it => it.SchemaName)
                    .Ignore(it => it.Sequence)
                    .Ignore(it => it.UserKey)
                    .HasIndex(it => new { it.CategoryUUID, it.CategoryKey }).IncludeProperties(it => it.UUID).HasFilter(null).HasDatabaseName("IDX_" + repositoryName + "_ContentCategory_Category");

                // The SQL scripts are handed to the database helper for schema creation. In these
                // interpolated strings {{0}} yields a literal {0} placeholder in the stored SQL.
                var databaseHelper = Environment.GetService<IDatabaseHelper>();

                // The index script checks sys.indexes itself, so it carries CheckIfObjectExits
                // false.
                databaseHelper.AddScriptItem(categorySchema, new SqlScriptItem { Name = $"IDX_ContentCategory_Category", ForCreate = true, CheckIfObjectExits = false, Sql = $@"
IF NOT EXISTS(SELECT * FROM sys.indexes WHERE name = '{{0}}.IDX_ContentCategory_Category' AND object_id = OBJECT_ID('[dbo].[{{0}}.__ContentCategory]'))
BEGIN
    CREATE NONCLUSTERED INDEX [{{0}}.IDX_ContentCategory_Category] ON [dbo].[{{0}}.__ContentCategory] ([CategoryUUID], [CategoryKey]) INCLUDE([UUID])
END;" });
                // The table script carries Order -100 and CheckIfObjectExits true. Its columns and
                // composite primary key match the EF mapping above.
                databaseHelper.AddScriptItem(categorySchema, new SqlScriptItem { Name = ContentCategorySchemaName, ForCreate = true, CheckIfObjectExits = true, Order = -100, Sql = $@"
CREATE TABLE [dbo].[{{0}}.__ContentCategory](
	[UUID] [nvarchar](36) NOT NULL,
	[UserId] [nvarchar](36) NULL,
	[UtcCreationDate] [datetime2](7) NULL,
	[UtcLastModificationDate] [datetime2](7) NULL,
	[IsLocalized] [bit] NULL,
	[CategoryFolder] [nvarchar](256) NULL,
	[CategoryUUID] [nvarchar](36) NOT NULL,
	[CategoryKey] [nvarchar](256) NOT NULL,
PRIMARY KEY CLUSTERED 
(
	[UUID] ASC, [CategoryUUID] ASC, [CategoryKey] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON, OPTIMIZE_FOR_SEQUENTIAL_KEY = OFF) ON [PRIMARY]
) ON [PRIMARY]" });


            }



        }
        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
     
            // SQL Server settings are loaded on each configuration, and the connection string is
            // chosen by repository name.
            var config = new Config.SqlServerConfig().AsActual();
       
            // The action is deferred so that a repository builder can decide whether and when to
            // apply it. A missing connection string becomes an empty string, and the static
            // timeout and error flags are read when the action runs.
            Action action = () =>
            {
                
                var set = optionsBuilder.UseSqlServer(
                    config.GetConnectionString(repositoryName) ?? "",
                    opts =>
                    {
                        opts.CommandTimeout(DefaultCommandTimeout);
                    });
                if(EnableDetailedErrors) set.EnableDetailedErrors();
            };

            // The filter accepts every event, so each EF log entry reaches OnLog when a handler is
            // set.
            optionsBuilder.LogTo((id, level) =>  true , data =>{
                RepositoryDbContext.OnLog?.Invoke(this, data); });

            // A repository-specific builder receives the options, the config and the default
            // action. Otherwise the default action runs directly.
            IRepositoryBuilder repoBuilder  = Environment.GetService<IRepositoryBuilder>(repositoryName);
            if (repoBuilder != null)
                repoBuilder.OnConfiguring(this, optionsBuilder, config, action);
            else
                action();
        }

        /// <summary>
        /// PK adına global Id adına göre içeriği bulur.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="uuid"></param>
        /// <returns></returns>
        public T GetByUUID<T>(string uuid) where T : ContentBase => this.Set<T>().FirstOrDefault(it => it.UUID == uuid);

        /// <summary>
        /// belirtilen query'deki T ile c tipindeki kategorileri filtreleme yapar. mesela: şu kategorideki şunlar.
        /// content category e göre filtreleme yapar.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="C"></typeparam>
        /// <param name="query"></param>
        /// <param name="categories"></param>
        /// <param name="categoryKey"></param>
        /// <returns></returns>
        public IQueryable<T> WhereCategory<T, C>(IQueryable<T> query, IQueryable<C> categories, string categoryKey = null) where T : ContentBase where C : ContentBase
        {
            // Selects the UUIDs of content linked to any category in the given query, matching
            // both the UUID and the folder. A null key matches rows whose key is null or "".
            var _cat = Set<ContentCategory>()
                       .Where(it => (it.CategoryKey ?? "") == (categoryKey ?? "") && categories.Any(c => c.UUID == it.CategoryUUID && c.FolderName == it.CategoryFolder)).Select(it => it.UUID);
            // The category subquery is composed into the caller's query, so the whole filter runs
            // as one SQL statement.
            return query.Where(it => _cat.Any(c => c == it.UUID));
        }

        /// <summary>
        /// İçerik bu kategoride mi?
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="C"></typeparam>
        /// <param name="content"></param>
        /// <param name="category"></param>
        /// <param name="categoryKey"></param>
        /// <returns></returns>
        public bool IsInCategory<T, C>(T content, C category, string categoryKey = "") where T : ContentBase where C : ContentBase
        {
            // A null key and "" are treated alike. The category folder is not compared here.
            return this.Set<ContentCategory>()
                       .Where(it => (it.CategoryKey ?? "") == (categoryKey ?? "") && it.UUID == content.UUID && it.CategoryUUID == category.UUID)
                       .Any();

        }
        /// <summary>
        /// içerik kategoriye eklenir. category seçimi sql tarafındaki lock lara göre.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="C"></typeparam>
        /// <param name="content"></param>
        /// <param name="category"></param>
        /// <param name="categoryKey"></param>
        /// <returns></returns>
        public ContentCategory AddToCategory<T, C>(T content, C category, string categoryKey = "") where T : ContentBase where C : ContentBase
        {
            // A null key is stored as "", so the exact comparison below also finds links created
            // with a null key.
            categoryKey = categoryKey ?? "";
            // An existing link with the same content, category and key is returned instead of
            // being added again.
            var item = this.Set<ContentCategory>()
                       .Where(it => it.CategoryKey == categoryKey && it.UUID == content.UUID && it.CategoryUUID == category.UUID)
                       .FirstOrDefault();
            if (item == null)
            {
                // The new link is only added to the tracker. It reaches the database on the
                // caller's next SaveChanges.
                item = new ContentCategory { UUID = content.UUID, UtcCreationDate = DateTime.UtcNow, CategoryUUID = category.UUID, CategoryKey = categoryKey, CategoryFolder = category.FolderName, UtcLastModificationDate = DateTime.UtcNow, IsLocalized = false };
                item.UserId = OnGetUserUUID?.Invoke(item);
                Set<ContentCategory>().Add(item);
            }

            return item;
        }
        /// <summary>
        /// İçerik kategoriden çıkarılır.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <typeparam name="C"></typeparam>
        /// <param name="content"></param>
        /// <param name="category"></param>
        /// <param name="categoryKey"></param>
        public void RemoveFromCategory<T, C>(T content, C category, string categoryKey = "") where T : ContentBase where C : ContentBase
        {
            // A null key and "" are treated alike when finding the link.
            var item = this.Set<ContentCategory>()
                     .Where(it => (it.CategoryKey ?? "") == (categoryKey ?? "") && it.UUID == content.UUID && it.CategoryUUID == category.UUID)
                     .FirstOrDefault();
            if (item != null)
            {
                // Remove only marks the link as Deleted, and a missing link is ignored. The caller
                // must call SaveChanges.
                Set<ContentCategory>().Remove(item);
            }
        }

        /// <summary>
        /// Güvenli olduğunu düşündüğüm sql cümlecikleri için nesne okumayı hızlandırmak için kullanılıyor.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sql"></param>
        /// <param name="map"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public IEnumerable<T> GetQuery<T>(string sql, Func<DbDataReader, T> map, params object[] parameters)
        {
            // The command runs on the context's own connection, and it is created only when
            // enumeration begins.
            using (var command = this.Database.GetDbConnection().CreateCommand())
            {
                command.CommandText = sql;

                // Parameters are added as given, so they must be provider parameter objects such
                // as SqlParameter.
                command.Parameters.AddRange(parameters);

                command.CommandType = System.Data.CommandType.Text;
                // Enlisting in the current transaction lets the reader see work that is not yet
                // committed.
                if (this.Database.CurrentTransaction != null)
                    command.Transaction = this.Database.CurrentTransaction.GetDbTransaction();

                // This is an iterator, so the connection opens and the reader runs only when the
                // caller starts enumerating. Results stream one row at a time, and the connection
                // is closed again when the enumeration ends or stops.
                this.Database.OpenConnection();
                try
                {
                    using (var result = command.ExecuteReader())
                    {
                        while (result.Read())
                        {
                            // map runs while the reader sits on the current row, so it must copy
                            // out the values it needs.
                            yield return map(result);
                        }
                    }
                }
                finally
                {
                    this.Database.CloseConnection();
                }
            }
        }

        /// <summary>
        /// Veritabanında başlatılan şemanın bilgileri.
        /// </summary>
        public class InitializedSchema
        {
            /// <summary>
            /// Şemanın ait olduğu depo adı.
            /// </summary>
            public string RepositoryName { get; internal set; }
            /// <summary>
            /// Şema veritabanında başlatıldı mı?
            /// </summary>
            public bool Initialized { get; set; }
            /// <summary>
            /// Şema için kullanılan içerik tipi.
            /// </summary>
            public Type EntityType { get; internal set; }
            /// <summary>
            /// Şemaya kayıtlı tüm içerik tipleri.
            /// </summary>
            public Type[] AllTypes { get; set; }
            /// <summary>
            /// Şema adı.
            /// </summary>
            public string SchemaName { get; internal set; }
        }
    }
}

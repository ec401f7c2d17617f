// Stand-in for the Elvavex CMS content store (not part of this module): contents are EF Core
// entities in a SQLite file per repository, "<repository>.db" in the current directory.
using System;
using System.Linq;
using Elvavex.Helpers;
using Microsoft.EntityFrameworkCore;

namespace Elvavex.Contents
{
    public interface IUUID
    {
        string UUID { get; set; }
    }

    public abstract class ContentBase : IUUID
    {
        protected ContentBase(string contentType)
        {
            this.ContentType = contentType;
            this.UUID = Guid.NewGuid().ToString();
        }

        public string UUID { get; set; }
        public string ParentUUID { get; set; }
        public string UserId { get; set; }
        public string ContentType { get; }
        public string Repository { get; set; }
        public virtual int Priority => 0;
    }

    /// <summary>
    /// Names the foreign key of a relation; EF Core maps it as its own attribute.
    /// </summary>
    public class ForeignKeyAttribute : System.ComponentModel.DataAnnotations.Schema.ForeignKeyAttribute
    {
        public ForeignKeyAttribute(string name) : base(name)
        {
        }
    }

    public class RepositoryDbContext : DbContext
    {
        private readonly string repository;

        private RepositoryDbContext(string repository)
        {
            this.repository = repository;
        }

        /// <summary>
        /// Opens the repository's store, creating its schema on first use.
        /// </summary>
        public static RepositoryDbContext Create(string repository)
        {
            var ctx = new RepositoryDbContext(repository);
            ctx.Database.EnsureCreated();
            return ctx;
        }

        protected override void OnConfiguring(DbContextOptionsBuilder options)
        {
            options.UseSqlite($"Data Source={this.repository}.db");
        }

        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            foreach (var type in CoreWebHelper.ContentTypes)
            {
                var entity = modelBuilder.Entity(type);
                entity.HasKey(nameof(ContentBase.UUID));
                entity.Ignore(nameof(ContentBase.Repository));
            }
        }

        /// <summary>
        /// Stages an insert of a new content or an update of a stored one until SaveChanges.
        /// </summary>
        public void Save<T>(T content) where T : ContentBase
        {
            if (this.Entry(content).State != EntityState.Detached)
                return;
            if (this.Set<T>().AsNoTracking().Any(it => it.UUID == content.UUID))
                this.Update(content);
            else
                this.Add(content);
        }
    }
}

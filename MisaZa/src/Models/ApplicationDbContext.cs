/*
 * Entity Framework Core context over five entity sets. It takes its options from the caller, so
 * the provider and connection string are chosen wherever it is constructed.
 */
using CutwiseAgentCommon.Models;
using Microsoft.EntityFrameworkCore;

namespace MisaZa.Models
{
    public class ApplicationDbContext : DbContext
    {
        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options)
        : base(options)
        { }

        public DbSet<UploadTask> UploadTasks { get; set; }
        public DbSet<FileEvent> FileEvents { get; set; }
        public DbSet<Link> Links { get; set; }
        public DbSet<Job> Jobs { get; set; }
        public DbSet<JobError> JobErrors { get; set; }
    }
}

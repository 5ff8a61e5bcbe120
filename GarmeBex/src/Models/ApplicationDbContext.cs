/*
 * Entity Framework Core context with tables for upload tasks, file events, links, jobs and job
 * errors. The provider and connection come from the injected options.
 */
using CutwiseAgentCommon.Models;
using Microsoft.EntityFrameworkCore;

namespace GarmeBex.Models
{
    public class ApplicationDbContext : DbContext
    {
        public DbSet<UploadTask> UploadTasks { get; set; }
        public DbSet<FileEvent> FileEvents { get; set; }
        public DbSet<Link> Links { get; set; }
        public DbSet<Job> Jobs { get; set; }
        public DbSet<JobError> JobErrors { get; set; }

        public ApplicationDbContext(DbContextOptions<ApplicationDbContext> options) : base(options)
        {
        }
    }
}

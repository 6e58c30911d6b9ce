using BranoRel.Domain.Entities.Service;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;

namespace BranoRel.Persistence.Configurations.Service;

public class ServiceJobConfiguration : IEntityTypeConfiguration<ServiceJob>
{
    public void Configure(EntityTypeBuilder<ServiceJob> builder)
    {
        // History is read from HistoryJson on every access; only the JSON is stored.
        builder.Ignore(j => j.History);
    }
}

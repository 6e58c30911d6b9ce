using BranoRel.Persistence.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace BranoRel.Persistence.Migrations
{
    public partial class ReconcileTallySyncScheduleAndTargetColumns : Migration
    {
    }
}

/*
 * Creates a fresh AppDbContext on every call, with no shared state.
 */
using GalmeVik.Data.Context;
using Microsoft.EntityFrameworkCore;

namespace GalmeVik.Data;

public class DbContextFactory
{
    public AppDbContext CreateDbContext()
    {
        return new AppDbContext();
    }
}

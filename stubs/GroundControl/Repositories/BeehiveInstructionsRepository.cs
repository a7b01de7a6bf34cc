// Stand-in for the maker's Aldavo.Labs.Beehive.GroundControl library (not served by the registries
// here): the stored Instructions of the beehives.
using Aldavo.Labs.Beehive.ApiaryEntities;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Microsoft.EntityFrameworkCore;

namespace Aldavo.Labs.Beehive.GroundControl.Repositories;

public class BeehiveInstructionsRepository
{
    private readonly ApiaryContext _context;

    public BeehiveInstructionsRepository(ApiaryContext context) => _context = context;

    /// <summary>
    /// <b>True</b> when other Instructions of the same beehive already have this name
    /// </summary>
    public Task<bool> IsDuplicatedNameAsync(Instructions instructions)
        => _context.Instructions.AnyAsync(i => i.Id != instructions.Id && i.Assembly == instructions.Assembly && i.Name == instructions.Name);

    /// <summary>
    /// Insert the Instructions, or update the stored row with the same Id but its last execution
    /// date; the Beehive row of its assembly is added when there is none
    /// </summary>
    public async Task UpsertAsync(Instructions instructions)
    {
        if (!await _context.Beehives.AnyAsync(b => b.Assembly == instructions.Assembly))
            _context.Beehives.Add(new ApiaryEntities.Entities.Beehive { Assembly = instructions.Assembly });

        var stored = await _context.Instructions.FirstOrDefaultAsync(i => i.Id == instructions.Id);
        if (stored is null)
        {
            _context.Instructions.Add(instructions);
        }
        else
        {
            // The last execution date is the stored one: configurations do not edit it
            instructions.LastExecutionDate = stored.LastExecutionDate;
            _context.Entry(stored).CurrentValues.SetValues(instructions);
        }

        await _context.SaveChangesAsync();
    }
}

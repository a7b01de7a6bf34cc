using System.ComponentModel.DataAnnotations;
using Aldavo.Labs.Beehive.ApiaryEntities.Entities;
using Newtonsoft.Json;
using Serilog;

namespace Aldavo.Labs.Beehive.QueenBee.Extensions;

/// <summary>
/// Extensions of <see cref="EnqueuedInstructions"/>
/// </summary>
internal static class EnqueuedInstructionsExtensions
{
    /// <summary>
    /// Read the execution params of the queue element
    /// </summary>
    /// <param name="queuedElement">The queue element</param>
    /// <param name="logger">Where to log a deserialization failure</param>
    /// <param name="executionParams">The params, or <b>null</b> when they could not be deserialized</param>
    /// <typeparam name="TParams">Execution Params type</typeparam>
    /// <returns>The DataAnnotations validation errors of the params</returns>
    public static IEnumerable<ValidationResult> TryGetParams<TParams>(this EnqueuedInstructions queuedElement, ILogger logger, out TParams? executionParams)
        where TParams : new()
    {
        try
        {
            // Missing params are read as an empty object, as the prompts do
            executionParams = JsonConvert.DeserializeObject<TParams>(queuedElement.ExecutionParams ?? "{}");
        }
        catch (JsonException e)
        {
            logger.Error(e, "ExecutionParams could not be deserialized");
            executionParams = default;
        }

        var errors = new List<ValidationResult>();
        if (executionParams is not null)
            Validator.TryValidateObject(executionParams, new ValidationContext(executionParams), errors, validateAllProperties: true);
        return errors;
    }
}

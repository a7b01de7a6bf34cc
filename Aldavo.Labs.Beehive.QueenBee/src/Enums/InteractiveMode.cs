/*
 * Defines five interactive modes, each tagged with a Display name that phrases the choice as a
 * first-person sentence about enqueuing, running, configuring or reconfiguring a BeeTask.
 */
using System.ComponentModel.DataAnnotations;

// ReSharper disable once CheckNamespace
namespace Aldavo.Labs.Beehive.QueenBee.Enums;

public enum InteractiveMode
{
    [Display(Name = "I want to enqueue a configured BeeTask, to be run as soon as possible")]
    EnqueuingBeeTask,

    [Display(Name = "I want to run a BeeTask from this Beehive, for debugging purpose")]
    RunBeeTask,

    [Display(Name = "I want to configure a new BeeTask for this Beehive")]
    ConfigureBeeTask,

    [Display(Name = "I want to change a configured BeeTask for this Beehive")]
    ReconfigureBeeTask,

    /// <summary>
    /// The only member whose Display text names no specific BeeTask action.
    /// </summary>
    [Display(Name = "I want something special!")]
    SomethingElse
}

/*
 * Holds fixed, read-only settings for reaching the ground-control endpoint: the base address, the
 * path and the name of the beehive-id query parameter.
 */
namespace Aldavo.Labs.Beehive.QueenBee.Core.Configurations;

public class GroundControlConfiguration
{
	public readonly string BaseUrl         = "https://localhost:5001";
	public readonly string Endpoint        = "/ground-control";
	public readonly string BeehiveIdQueryParams = "beehiveId";
}

/*
 * Lists the five connection states a hub can be in.
 */
namespace Aplicactie_brutarie.Services
{
    public enum HubState
    {
        Disconnected,
        Discovered,
        Adopted,
        Connected,
        Reconnecting
    }
}

/*
 * Life stages of the page: loading, ready and closed.
 */
namespace Nucleus.Coop.Services
{
    public enum UiPageState
    {
        Loading,
        Ready,
        Closed
    }
}

/*
 * Declares a single parameterless Success callback for implementers to receive.
 */
namespace Jalnevo
{
    public interface ILoginNotification
    {
        void Success();
    }
}

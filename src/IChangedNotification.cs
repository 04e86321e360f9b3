/*
 * Declares a callback, Changed, that receives the object that changed.
 */
using System;

namespace Jalnevo
{
    public interface IChangedNotification
    {
        void Changed(Object obj);
    }
}

/*
 * Defines two mod kinds, Scene and ClientObjects, with implicit values 0 and 1.
 */
using CoreUtil;

namespace ServerShared
{
    public enum ModType
    {
        Scene,
        ClientObjects,
    }
}

/*
 * An empty class marked serializable; it holds no data or behavior.
 */
using System;

namespace Plugin.Common
{
    [Serializable]
    public class GenericColumn
    {
    }
}

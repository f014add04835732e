/*
 * Marker attribute with no members or constructor arguments.
 */
using System;

#nullable enable
namespace Microsoft.CodeAnalysis
{
    internal sealed class EmbeddedAttribute : Attribute
    {
        public EmbeddedAttribute()
        {
        }
    }
}

/*
 * Stand-in for the CMS-side ImageVault media reference, the value a media property holds: which
 * media item it shows and the edits applied to it there. CMS content stores it as JSON.
 */
using ImageVault.Common.Data.Effects;

namespace ImageVault.EPiServer
{
    public class MediaReference
    {
        public int Id { get; set; }
        public List<Effect> Effects { get; set; } = new();
    }
}

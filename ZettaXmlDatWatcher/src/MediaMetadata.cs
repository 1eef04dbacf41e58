/*
 * Carries one track's text tags, each starting as "" rather than null, together with a duration in
 * seconds. FillFrom merges in a second source at lower priority: only fields that are still null
 * or empty take the other value, so values already set always win. DurationSeconds is not copied
 * by FillFrom.
 */
namespace ZettaXmlDatWatcher
{
    /// <summary>Métadonnées d'un morceau.</summary>
    internal class MediaMetadata
    {
        public string Title { get; set; } = "";
        public string Artist { get; set; } = "";
        public string Album { get; set; } = "";
        public string Publisher { get; set; } = "";
        public string Label { get; set; } = "";
        public string Composer { get; set; } = "";
        public string Comments { get; set; } = "";
        public string ISRC { get; set; } = "";
        public double DurationSeconds { get; set; }

        /// <summary>Renseigne les champs vides avec les valeurs d'une autre source.</summary>
        public void FillFrom(MediaMetadata other)
        {
            // A null source changes nothing; a null field in the source is stored as "" so these
            // fields stay non-null.
            if (other == null) return;
            if (string.IsNullOrEmpty(Title)) Title = other.Title ?? "";
            if (string.IsNullOrEmpty(Artist)) Artist = other.Artist ?? "";
            if (string.IsNullOrEmpty(Album)) Album = other.Album ?? "";
            if (string.IsNullOrEmpty(Publisher)) Publisher = other.Publisher ?? "";
            if (string.IsNullOrEmpty(Label)) Label = other.Label ?? "";
            if (string.IsNullOrEmpty(Composer)) Composer = other.Composer ?? "";
            if (string.IsNullOrEmpty(Comments)) Comments = other.Comments ?? "";
            if (string.IsNullOrEmpty(ISRC)) ISRC = other.ISRC ?? "";
        }
    }
}

/*
 * Holds detail text for one movie; all seven fields start as empty strings rather than null.
 */
namespace NorviLia.Model
{
    public sealed class VodInfo
    {
        public string Plot { get; set; } = "";
        public string Cast { get; set; } = "";
        public string Director { get; set; } = "";
        public string Age { get; set; } = "";
        public string Runtime { get; set; } = "";
        public string Trailer { get; set; } = "";
        public string ReleaseDate { get; set; } = "";
    }
}

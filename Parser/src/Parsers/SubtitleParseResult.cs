/*
 * Adds to ParseResult the list of subtitle tracks found and a URL id. Both are set only in the
 * constructor and are exposed read-only, while the base fields are filled from the song name,
 * image and url arguments.
 */
using System.Collections.Generic;

namespace Parser.Parsers
{
    public class SubtitleParseResult : Base.ParseResult
    {
        private List<SubtitleTrack> m_Tracks;
		private string m_UrlID;

		public string UrlID
		{
			get
			{
				return m_UrlID;
			}
		}

        public List<SubtitleTrack> Tracks
        {
            get
            {
                return m_Tracks;
            }
        }

		public SubtitleParseResult(List<SubtitleTrack> tracks, string urlID, string source, AuthenticationManager.AuthenticationNeededReason result, string songName, string songImage, string url) : base(source, result, songName, songImage, url)
		{
            m_Tracks = tracks;
			m_UrlID = urlID;
		}
	}
}

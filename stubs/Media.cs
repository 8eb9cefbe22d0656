// Stand-in for XNA's media library (MediaSource, MediaLibrary, Artist, Genre, Album, Playlist)
// and for its MediaPlayer's visualization, which MonoGame lacks. The library is the .ogg files
// under the user's Music folder, grouped by their ARTIST, ALBUM and GENRE Vorbis comments, with
// the .m3u files there as playlists. Playing is handed on to MonoGame's MediaPlayer; the
// visualization decodes the playing song's file with NVorbis at the play position.
extern alias MonoGame;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using NVorbis;
using MonoGamePlayer = MonoGame::Microsoft.Xna.Framework.Media.MediaPlayer;

namespace Microsoft.Xna.Framework.Media
{
    public class MediaSource
    {
        public string Name { get { return Environment.MachineName; } }

        public static IList<MediaSource> GetAvailableMediaSources()
        {
            return new List<MediaSource> { new MediaSource() };
        }
    }

    /// <summary>A named list of songs: what Album, Playlist, Artist and Genre have in common.</summary>
    public abstract class SongGroup
    {
        public string Name { get; private set; }
        public SongCollection Songs { get; private set; }

        internal SongGroup(string name, IEnumerable<Song> songs)
        {
            Name = name;
            Songs = MediaLibrary.Collect(songs);
        }

        /// <summary>The albums that hold any of this group's songs.</summary>
        internal IList<Album> AlbumsOf(IEnumerable<Album> albums)
        {
            return albums.Where(A => A.Songs.Any(Songs.Contains)).ToList();
        }
    }

    public class Album : SongGroup
    {
        internal Album(string name, IEnumerable<Song> songs) : base(name, songs) { }
    }

    public class Playlist : SongGroup
    {
        internal Playlist(string name, IEnumerable<Song> songs) : base(name, songs) { }
    }

    public class Artist : SongGroup
    {
        public IList<Album> Albums { get; private set; }

        internal Artist(string name, IEnumerable<Song> songs, IEnumerable<Album> albums) : base(name, songs)
        {
            Albums = AlbumsOf(albums);
        }
    }

    public class Genre : SongGroup
    {
        public IList<Album> Albums { get; private set; }

        internal Genre(string name, IEnumerable<Song> songs, IEnumerable<Album> albums) : base(name, songs)
        {
            Albums = AlbumsOf(albums);
        }
    }

    public class MediaLibrary
    {
        public MediaSource MediaSource { get; private set; }
        public SongCollection Songs { get; private set; }
        public IList<Album> Albums { get; private set; }
        public IList<Artist> Artists { get; private set; }
        public IList<Genre> Genres { get; private set; }
        public IList<Playlist> Playlists { get; private set; }

        public MediaLibrary(MediaSource mediaSource)
        {
            MediaSource = mediaSource;
            string Folder = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic);
            bool HasFolder = Folder != string.Empty && Directory.Exists(Folder);

            var Tags = new Dictionary<Song, NVorbis.Contracts.ITagData>();
            var SongsByPath = new Dictionary<string, Song>();
            foreach (string Path in HasFolder ? Directory.GetFiles(Folder, "*.ogg", SearchOption.AllDirectories).OrderBy(P => P) : Enumerable.Empty<string>())
            {
                using (var Reader = new VorbisReader(Path))
                {
                    Song S = Song.FromUri(string.IsNullOrEmpty(Reader.Tags.Title) ? System.IO.Path.GetFileNameWithoutExtension(Path) : Reader.Tags.Title, new Uri(Path));
                    Tags[S] = Reader.Tags;
                    SongsByPath[Path] = S;
                }
            }
            Songs = Collect(SongsByPath.Values);

            Func<string, string> NameOrUnknown = Name => string.IsNullOrEmpty(Name) ? "Unknown" : Name;
            Albums = Songs.GroupBy(S => NameOrUnknown(Tags[S].Album)).Select(G => new Album(G.Key, G)).ToList();
            Artists = Songs.GroupBy(S => NameOrUnknown(Tags[S].Artist)).Select(G => new Artist(G.Key, G, Albums)).ToList();
            Genres = Songs.GroupBy(S => NameOrUnknown(Tags[S].Genres.FirstOrDefault())).Select(G => new Genre(G.Key, G, Albums)).ToList();

            // A playlist lists one song path a line, relative to its own folder; lines starting
            // with '#' are comments, and paths that are not songs of this library are left out.
            Playlists = (HasFolder ? Directory.GetFiles(Folder, "*.m3u").OrderBy(P => P) : Enumerable.Empty<string>()).Select(Path =>
                new Playlist(System.IO.Path.GetFileNameWithoutExtension(Path), File.ReadAllLines(Path)
                    .Where(Line => Line.Trim() != string.Empty && !Line.StartsWith("#"))
                    .Select(Line => System.IO.Path.GetFullPath(Line.Trim(), System.IO.Path.GetDirectoryName(Path)))
                    .Where(SongsByPath.ContainsKey).Select(SongPath => SongsByPath[SongPath]))).ToList();
        }

        internal static SongCollection Collect(IEnumerable<Song> songs)
        {
            SongCollection Collection = SongCollection.Empty.Clone();
            foreach (Song S in songs)
                Collection.Add(S);
            return Collection;
        }
    }

    public class VisualizationData
    {
        internal readonly float[] _Frequencies = new float[256], _Samples = new float[256];

        /// <summary>256 amplitudes from 0 to 1, low frequencies first, up to half the sample rate.</summary>
        public ReadOnlyCollection<float> Frequencies { get { return Array.AsReadOnly(_Frequencies); } }
        /// <summary>256 samples from -1 to 1, the channels mixed.</summary>
        public ReadOnlyCollection<float> Samples { get { return Array.AsReadOnly(_Samples); } }
    }

    public static class MediaPlayer
    {
        private static Song _VisualizedSong;
        private static VorbisReader _VisualizedReader;
        private static readonly PropertyInfo _SongFilePath = typeof(Song).GetProperty("FilePath", BindingFlags.Instance | BindingFlags.NonPublic);

        public static bool IsVisualizationEnabled { get; set; }
        public static bool GameHasControl { get { return MonoGamePlayer.GameHasControl; } }
        public static MediaState State { get { return MonoGamePlayer.State; } }
        public static bool IsRepeating
        {
            get { return MonoGamePlayer.IsRepeating; }
            set { MonoGamePlayer.IsRepeating = value; }
        }

        public static void Play(Song song) { MonoGamePlayer.Play(song); }
        public static void Play(SongCollection songs) { MonoGamePlayer.Play(songs, 0); }
        public static void MoveNext() { MonoGamePlayer.MoveNext(); }
        public static void Stop() { MonoGamePlayer.Stop(); }

        /// <summary>
        /// Fills the data from the 512 samples that start at the play position of the playing
        /// song; while visualization is off or nothing plays, it is all zeros.
        /// </summary>
        public static void GetVisualizationData(VisualizationData visualizationData)
        {
            const int WindowLength = 512;
            float[] Mono = new float[WindowLength];
            Song Playing = IsVisualizationEnabled && State == MediaState.Playing ? MonoGamePlayer.Queue.ActiveSong : null;
            if (Playing != null)
            {
                if (Playing != _VisualizedSong)
                {
                    if (_VisualizedReader != null)
                        _VisualizedReader.Dispose();
                    _VisualizedReader = new VorbisReader((string)_SongFilePath.GetValue(Playing));
                    _VisualizedSong = Playing;
                }
                int Channels = _VisualizedReader.Channels;
                float[] Interleaved = new float[WindowLength * Channels];
                _VisualizedReader.TimePosition = MonoGamePlayer.PlayPosition < _VisualizedReader.TotalTime ? MonoGamePlayer.PlayPosition : TimeSpan.Zero;
                int Read = _VisualizedReader.ReadSamples(Interleaved, 0, Interleaved.Length);
                for (int i = 0; i < Read; i++)
                    Mono[i / Channels] += Interleaved[i] / Channels;
            }

            // A Hann-windowed DFT; a full-scale sine gives about 1 in its bin.
            double[] Windowed = new double[WindowLength];
            for (int n = 0; n < WindowLength; n++)
                Windowed[n] = Mono[n] * (0.5 - 0.5 * Math.Cos(2 * Math.PI * n / WindowLength));
            for (int k = 0; k < visualizationData._Frequencies.Length; k++)
            {
                double Re = 0, Im = 0;
                for (int n = 0; n < WindowLength; n++)
                {
                    Re += Windowed[n] * Math.Cos(2 * Math.PI * k * n / WindowLength);
                    Im -= Windowed[n] * Math.Sin(2 * Math.PI * k * n / WindowLength);
                }
                visualizationData._Frequencies[k] = (float)Math.Min(1.0, 4.0 * Math.Sqrt(Re * Re + Im * Im) / WindowLength);
            }
            Array.Copy(Mono, visualizationData._Samples, visualizationData._Samples.Length);
        }
    }
}

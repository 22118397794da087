/*
 * Holds one media item's id, title, artist, quality, optional YouTube and SoundCloud URLs and
 * weight, exposed through get/set methods and two init-only URL properties. Equality, hashing,
 * ToString and Deconstruct all cover the same seven fields in constructor order, and Clone makes
 * an equal copy through the private copy constructor. Setters change fields that feed GetHashCode,
 * so an instance changed after it is put in a hash set or used as a dictionary key is no longer
 * found there.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;

namespace App.Services
{
    public sealed class MediaCandidate : IEquatable<MediaCandidate>
    {
        private string _id;
        private string _title;
        private string _artist;
        private int _quality;
        private string? _youtubeUrl;
        private string? _soundCloudUrl;
        private double _weight;

        /// <summary>
        /// No argument is checked, so a null id, title or artist is stored as given; quality
        /// defaults to 0 and weight to 1.0.
        /// </summary>
        public MediaCandidate(
            string id,
            string title,
            string artist,
            int quality = 0,
            string? DirectYoutubeUrl = null,
            string? DirectSoundCloudUrl = null,
            double weight = 1.0)
        {
            _id = id;
            _title = title;
            _artist = artist;
            _quality = quality;
            _youtubeUrl = DirectYoutubeUrl;
            _soundCloudUrl = DirectSoundCloudUrl;
            _weight = weight;
        }

        private MediaCandidate(MediaCandidate original)
        {
            _id = original._id;
            _title = original._title;
            _artist = original._artist;
            _quality = original._quality;
            _youtubeUrl = original._youtubeUrl;
            _soundCloudUrl = original._soundCloudUrl;
            _weight = original._weight;
        }

        /// <summary>
        /// Always typeof(MediaCandidate) because the class is sealed, so it never makes Equals
        /// return false and in GetHashCode it only seeds the hash with a constant.
        /// </summary>
        private Type EqualityContract => typeof(MediaCandidate);

        public string GetId() => _id;

        public void SetId(string value) => _id = value;

        public string GetTitle() => _title;

        public void SetTitle(string value) => _title = value;

        public string GetArtist() => _artist;

        public void SetArtist(string value) => _artist = value;

        public int GetQuality() => _quality;

        public void SetQuality(int value) => _quality = value;

        /// <summary>
        /// Unlike the other fields, which have Set methods, this can be set only in the constructor
        /// or an object initializer.
        /// </summary>
        public string? YoutubeUrl
        {
            get => _youtubeUrl;
            init => _youtubeUrl = value;
        }

        public string? SoundCloudUrl
        {
            get => _soundCloudUrl;
            init => _soundCloudUrl = value;
        }

        public double GetWeight() => _weight;

        public void SetWeight(double value) => _weight = value;

        /// <summary>
        /// With both URLs null this produces, for example, MediaCandidate { Id = 7, Title = T,
        /// Artist = A, Quality = 0, YoutubeUrl = , SoundCloudUrl = , Weight = 1 }; PrintMembers
        /// always returns true, so a space always comes before the closing brace.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append(nameof(MediaCandidate));
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        private bool PrintMembers(StringBuilder builder)
        {
            RuntimeHelpers.EnsureSufficientExecutionStack();
            builder.Append("Id = ");
            builder.Append(GetId());
            builder.Append(", Title = ");
            builder.Append(GetTitle());
            builder.Append(", Artist = ");
            builder.Append(GetArtist());
            builder.Append(", Quality = ");
            builder.Append(GetQuality().ToString());
            builder.Append(", YoutubeUrl = ");
            builder.Append(YoutubeUrl);
            builder.Append(", SoundCloudUrl = ");
            builder.Append(SoundCloudUrl);
            builder.Append(", Weight = ");
            // Formats with the current culture, so a weight of 0.5 may print as 0,5.
            builder.Append(GetWeight().ToString());
            return true;
        }

        public static bool operator !=(MediaCandidate? left, MediaCandidate? right) => !(left == right);

        /// <summary>
        /// Two nulls compare equal through ReferenceEquals; a null left side against a non-null
        /// right side gives false without calling Equals.
        /// </summary>
        public static bool operator ==(MediaCandidate? left, MediaCandidate? right)
            => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

        public override int GetHashCode()
        {
            // Each step multiplies the running hash by -1521134295 and adds the next field's hash;
            // unchecked lets the product wrap on overflow, and a null string adds 0.
            unchecked
            {
                int hash = EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
                hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_id!);
                hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_title!);
                hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_artist!);
                hash = hash * -1521134295 + EqualityComparer<int>.Default.GetHashCode(_quality);
                hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_youtubeUrl!);
                hash = hash * -1521134295 + EqualityComparer<string>.Default.GetHashCode(_soundCloudUrl!);
                hash = hash * -1521134295 + EqualityComparer<double>.Default.GetHashCode(_weight);
                return hash;
            }
        }

        public override bool Equals(object? obj) => Equals(obj as MediaCandidate);

        /// <summary>
        /// Strings compare ordinally and case-sensitively, and doubles compare through
        /// double.Equals, so two candidates whose weights are both NaN still count as equal.
        /// </summary>
        public bool Equals(MediaCandidate? other)
        {
            return ReferenceEquals(this, other)
                || (other is not null
                    && EqualityContract == other.EqualityContract
                    && EqualityComparer<string>.Default.Equals(_id, other._id)
                    && EqualityComparer<string>.Default.Equals(_title, other._title)
                    && EqualityComparer<string>.Default.Equals(_artist, other._artist)
                    && EqualityComparer<int>.Default.Equals(_quality, other._quality)
                    && EqualityComparer<string?>.Default.Equals(_youtubeUrl, other._youtubeUrl)
                    && EqualityComparer<string?>.Default.Equals(_soundCloudUrl, other._soundCloudUrl)
                    && EqualityComparer<double>.Default.Equals(_weight, other._weight));
        }

        /// <summary>
        /// The copy holds the same string references, and because strings are immutable a later
        /// setter call on either instance never affects the other.
        /// </summary>
        public MediaCandidate Clone() => new MediaCandidate(this);

        /// <summary>
        /// Out parameters follow constructor order, so var (id, title, artist, quality, yt, sc,
        /// weight) = candidate unpacks every field.
        /// </summary>
        public void Deconstruct(
            out string id,
            out string title,
            out string artist,
            out int quality,
            out string? DirectYoutubeUrl,
            out string? DirectSoundCloudUrl,
            out double weight)
        {
            id = GetId();
            title = GetTitle();
            artist = GetArtist();
            quality = GetQuality();
            DirectYoutubeUrl = YoutubeUrl;
            DirectSoundCloudUrl = SoundCloudUrl;
            weight = GetWeight();
        }
    }
}

/*
 * Downloads a release list as JSON and picks the highest version among the release names. Get
 * deserializes the list into TagModels. FindHighter takes one underscore-separated field of each
 * name as a dotted version and keeps the largest one above the starting version, comparing year,
 * then month, then number.
 */
using BraveTor.Launcher.Model;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;

namespace BraveTor.Github
{
    public class Rest
    {
        public List<TagModel> Get(string url)
        {
            using (WebClient client = new WebClient())
            {
                // GitHub's API refuses requests that carry no User-Agent header.
                client.Headers.Add(HttpRequestHeader.UserAgent, "BraveTor.Launcher");
                using (MemoryStream json = new MemoryStream(client.DownloadData(url)))
                {
                    return (List<TagModel>)new DataContractJsonSerializer(typeof(List<TagModel>)).ReadObject(json);
                }
            }
        }

        public VersionStruct FindHighter(VersionStruct current, List<TagModel> tags, int part)
        {
            VersionStruct highest = current;
            foreach (TagModel tag in tags)
            {
                // A tag name with too few '_' parts throws IndexOutOfRangeException. Because
                // IsAbove is strict, a tag equal to the current highest never replaces it.
                VersionStruct version = VersionStruct.CreateFromFile(tag.Name.Split('_')[part], tag);
                if (IsAbove(version, highest))
                {
                    highest = version;
                }
            }

            return highest;
        }

        private static bool IsAbove(VersionStruct version, VersionStruct other)
        {
            if (version.Year != other.Year)
                return version.Year > other.Year;
            if (version.Month != other.Month)
                return version.Month > other.Month;
            return version.Number > other.Number;
        }
    }
}

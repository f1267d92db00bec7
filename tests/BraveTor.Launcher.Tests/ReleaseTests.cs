/*
 * Tests release lookup: reading the release list and an asset download through the local GithubApi
 * server, and choosing the newest version above an installed one with FindHighter.
 */
using BraveTor.Github;
using BraveTor.Launcher.Model;
using BraveTor.Stubs;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using Xunit;

namespace BraveTor.Launcher.Tests
{
    public class ReleaseTests
    {
        [Fact]
        public void ReleaseListIsReadFromGithub()
        {
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(Path.Combine(folder, "BraveTorDesktopApp_2019.10.3"));
            // A release named Other has no underscore. Listing it must still work, since Get does
            // not parse names.
            Directory.CreateDirectory(Path.Combine(folder, "Other"));
            File.WriteAllText(Path.Combine(folder, "BraveTorDesktopApp_2019.10.3", "BraveTor.zip"), "zip");

            using (GithubApi api = new GithubApi(folder))
            {
                List<TagModel> tags = new Rest().Get($"{api.Url}repos/BraveTor/BraveTorVersion/releases");

                // The server sorts releases by folder path, which fixes this order.
                Assert.Equal(new[] { "BraveTorDesktopApp_2019.10.3", "Other" }, tags.ConvertAll(t => t.Name).ToArray());
                Asset asset = tags.Find(t => t.Name == "BraveTorDesktopApp_2019.10.3").Assets[0];
                Assert.Equal("BraveTor.zip", asset.Name);
                Assert.Equal("zip", new WebClient().DownloadString(asset.BrowserDownloadUrl));
            }
        }

        [Fact]
        public void NewerVersionIsTheHighestReleaseAboveTheInstalledOne()
        {
            TagModel newest = new TagModel() { Name = "BraveTorDesktopApp_2019.11.1" };
            List<TagModel> tags = new List<TagModel>()
            {
                new TagModel() { Name = "BraveTorDesktopApp_2018.12.5" },
                newest,
                new TagModel() { Name = "BraveTorDesktopApp_2019.10.3" },
                new TagModel() { Name = "BraveTorDesktopApp_2019.10.1" }
            };
            // The fourth part is ignored, so the installed version is 2019.10.2.
            VersionStruct installed = VersionStruct.CreateFromFile("2019.10.2.0", null);

            // Part 1 is the text after the first underscore. Here 2018.12.5 and 2019.10.1 are
            // below the installed version, 2019.10.3 is above it, and 2019.11.1 is the highest.
            VersionStruct found = new Rest().FindHighter(installed, tags, 1);

            Assert.Equal(2019, found.Year);
            Assert.Equal(11, found.Month);
            Assert.Equal(1, found.Number);
            Assert.Same(newest, found.TagModel);
            VersionStruct latest = VersionStruct.CreateFromFile("2019.11.1.0", null);
            // With no tag above the start value, FindHighter returns that value. Since == compares
            // only the numbers, the null TagModel doesn't matter.
            Assert.True(new Rest().FindHighter(latest, tags, 1) == latest);
        }
    }
}

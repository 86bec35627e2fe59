/*
 * Tests S3Service end to end: upload, list and download round-trip, listing more than one page of
 * keys, and errors surfacing as AmazonS3Exception. They assume buckets "files" and "empty" exist,
 * "empty" holds nothing, and "missing" does not exist.
 */
using Amazon.S3;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using S3FileUploader.Service;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace S3FileUploader.Tests
{
    public class S3ServiceTests
    {
        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets its own service from this
        /// in-memory configuration.
        /// </summary>
        private readonly S3Service _service = new S3Service(NullLogger<S3Service>.Instance, new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string>
            {
                ["AmazonS3:Region"] = "us-east-1",
                ["AmazonS3:AWSAccessKeyId"] = "test",
                ["AmazonS3:AWSSecretAccessKey"] = "test",
            }).Build());

        [Fact]
        public void UploadedFileIsListedAndDownloaded()
        {
            _service.UploadFile("files", "hello.txt", new MemoryStream(Encoding.UTF8.GetBytes("hello")));
            Assert.Contains("hello.txt", _service.GetFiles("files"));
            using (var reader = new StreamReader(_service.DownloadFile("files", "hello.txt")))
            {
                Assert.Equal("hello", reader.ReadToEnd());
            }
        }

        [Fact]
        public void GetFilesNamesEveryFile()
        {
            Assert.Empty(_service.GetFiles("empty"));
            // 1001 keys exceeds the 1000 that one S3 list response returns, so passing needs
            // GetFiles to follow further pages.
            for (var i = 0; i < 1001; i++)
            {
                _service.UploadFile("files", "many/" + i, new MemoryStream(new byte[1]));
            }
            // Counting only the "many/" prefix ignores other objects in "files", such as
            // hello.txt.
            Assert.Equal(1001, _service.GetFiles("files").Count(f => f.StartsWith("many/")));
        }

        [Fact]
        public void FailuresThrow()
        {
            // Each call must throw rather than return empty or null.
            Assert.Throws<AmazonS3Exception>(() => _service.UploadFile("missing", "a.txt", new MemoryStream(new byte[1])));
            Assert.Throws<AmazonS3Exception>(() => _service.DownloadFile("files", "missing.txt"));
            Assert.Throws<AmazonS3Exception>(() => _service.GetFiles("missing"));
        }
    }
}

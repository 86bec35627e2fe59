/*
 * Wraps one S3 client, built from the AmazonS3 configuration section, to upload a stream, open an
 * object as a stream and list a bucket's keys. The constructor reads region and access keys once,
 * and all three methods share that client and log and rethrow on failure.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace S3FileUploader.Service
{
    public class S3Service
    {
        private readonly ILogger<S3Service> _logger;
        /// <summary>
        /// Set once in the constructor and shared by every call.
        /// </summary>
        private readonly IAmazonS3 amazonS3 = null;

        public S3Service(ILogger<S3Service> logger, IConfiguration configuration)
        {
            _logger = logger;
            var region = Amazon.RegionEndpoint.GetBySystemName(configuration["AmazonS3:Region"]);
            amazonS3 = new AmazonS3Client(configuration["AmazonS3:AWSAccessKeyId"], configuration["AmazonS3:AWSSecretAccessKey"], region);
        }

        /// <summary>
        /// Failures are logged and rethrown.
        /// </summary>
        public void UploadFile(string bucketName, string fileName, Stream fileStream)
        {
            try
            {
                // Each call builds a fresh TransferUtility over the shared client; the stream is
                // not disposed here, so the caller keeps ownership.
                var transferUtility = new TransferUtility(amazonS3);
                transferUtility.Upload(fileStream, bucketName, fileName);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to upload file {0}", fileName);
                throw;
            }
        }

        public Stream DownloadFile(string bucketName, string fileName)
        {
            try
            {
                var transferUtility = new TransferUtility(amazonS3);
                // The caller must dispose the returned stream; the catch covers only opening it,
                // not later reads.
                return transferUtility.OpenStream(bucketName, fileName);
            }
            catch (Exception)
            {
                _logger.LogError("Failed to download file {0}", fileName);
                throw;
            }
        }


        /// <summary>
        /// Follows the ListObjectsV2 continuation token while the listing is truncated, so every key
        /// is returned. An empty bucket gives an empty list.
        /// </summary>
        public List<string> GetFiles(string bucketName)
        {
            try
            {
                var listObjRequest = new ListObjectsV2Request();
                listObjRequest.BucketName = bucketName;
                var files = new List<string>();
                ListObjectsV2Response response;
                do
                {
                    response = amazonS3.ListObjectsV2(listObjRequest);
                    // Keys are appended page by page in the order S3 returns them.
                    files.AddRange(response.S3Objects.Select(o => o.Key));
                    // Copying the token into the same request makes the next call fetch the
                    // following page; without it the loop would refetch the first page forever.
                    listObjRequest.ContinuationToken = response.NextContinuationToken;
                }
                while (response.IsTruncated);
                return files;
            }
            catch (Exception)
            {
                _logger.LogError("Failed to get files from bucket {0}", bucketName);
                throw;
            }
        }
    }
}

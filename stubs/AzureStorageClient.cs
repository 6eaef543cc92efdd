// Stand-in for Microsoft.WindowsAzure.StorageClient, the classic Azure storage client (SDK 1.x, not served
// by any registry): only the members that src/ calls, handing on to the served Azure.Storage.Blobs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Azure.Storage.Blobs;
using Microsoft.WindowsAzure.StorageClient;

namespace Microsoft.WindowsAzure
{
    public class CloudStorageAccount
    {
        private readonly BlobServiceClient service;

        private CloudStorageAccount(BlobServiceClient service)
        {
            this.service = service;
        }

        public static CloudStorageAccount Parse(string connectionString)
        {
            return new CloudStorageAccount(new BlobServiceClient(connectionString));
        }

        public CloudBlobClient CreateCloudBlobClient()
        {
            return new CloudBlobClient(service);
        }
    }
}

namespace Microsoft.WindowsAzure.StorageClient
{
    public class BlobRequestOptions
    {
        public TimeSpan Timeout;
    }

    public class CloudBlobClient
    {
        private readonly BlobServiceClient service;

        internal CloudBlobClient(BlobServiceClient service)
        {
            this.service = service;
        }

        public CloudBlobContainer GetContainerReference(string name)
        {
            return new CloudBlobContainer(service.GetBlobContainerClient(name));
        }
    }

    public class CloudBlobContainer
    {
        private readonly BlobContainerClient container;

        internal CloudBlobContainer(BlobContainerClient container)
        {
            this.container = container;
        }

        public bool CreateIfNotExist()
        {
            return container.CreateIfNotExists() != null;
        }

        public IEnumerable<CloudBlob> ListBlobs()
        {
            // Lists every blob in a flat listing, as CloudBlob references, with slashes left in
            // the names; the classic client's ListBlobs() lists hierarchically by default and also
            // yields directory items.
            return container.GetBlobs().Select(b => GetBlobReference(b.Name));
        }

        public CloudBlob GetBlobReference(string name)
        {
            return new CloudBlob(container.GetBlobClient(name));
        }
    }

    public class CloudBlob
    {
        private readonly BlobClient blob;

        internal CloudBlob(BlobClient blob)
        {
            this.blob = blob;
        }

        public Uri Uri { get { return blob.Uri; } }

        public void UploadByteArray(byte[] content, BlobRequestOptions options)
        {
            using (var cancel = new System.Threading.CancellationTokenSource(options.Timeout))
                blob.Upload(new MemoryStream(content), true, cancel.Token);
        }
    }
}

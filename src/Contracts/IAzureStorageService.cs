/*
 * Declares storing an uploaded form file into a named container and reading a stored file back as
 * a stream.
 */
using Azure.Storage.Blobs;
using Synemex.Tenant.Core.Models;
using Microsoft.AspNetCore.Http;

namespace Administration.Data.Contracts;

public interface IAzureStorageService
{
    Task<string> StoreFileAsync(IFormFile file, string containerName, string tenantId, string userId);
    Task<Stream> GetFileByIdAsync(string fileId, string containerName);
}

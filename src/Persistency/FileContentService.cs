/*
 * Saves a content file's stream through the base file service, then writes the returned virtual
 * path onto the content object through the file's property expression.
 */
using Elvavex.Contents;
using Elvavex.Helpers;
using Elvavex.Persistency;
using Elvavex.Services;
using System;
using System.IO;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Elvavex.Persistency
{
    public class FileContentService : FileService, IFileContentService
    {

        public async Task SaveFileAsync<T>(T content, ContentFile file) where T : ContentBase
        {
            var virtualPath = string.Empty;


            // With no stream but a factory, the stream is opened here and disposed after saving.
            if (file.Stream == null && file.GetStream != null)
            {
                using (var st = await file.GetStream())
                {
                    virtualPath = await base.SaveAsync(st, file.FileName, content);
                }
            }
            else virtualPath = await base.SaveAsync(file.Stream, file.FileName, content);

            // assing to the PropertyFile property virtual path of the document

            var exp = (Expression<Func<T, string>>)file.Property;
            // Property must be an Expression<Func<T, string>> or the cast above throws.
            exp.SetPropertyValue(content, virtualPath);
        }
    }
}

/*
 * Reads the incoming message body as XML, collects the distinct text of every "path" element in
 * the namespace shown, and replaces the body with a stream that yields a zip of those files plus
 * the original XML as "metafile.xml". A non-seekable body is first copied into memory, because the
 * same stream is read twice: once to find the paths, then again from the start as the metafile
 * content. The zip stream is registered with the pipeline's resource tracker so its lifetime is
 * tied to the pipeline. The remaining members return fixed designer and persistence values.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Xml;
using Tellelix.PipelineComponent.OntheFlyZip.streams;
using Microsoft.BizTalk.Message.Interop;
using Microsoft.BizTalk.Component;
using Microsoft.BizTalk.Component.Interop;

namespace DA.ExposeService.BizTalk.Core.Common.PlComp
{
    [ComponentCategory("9d0e4101-4cce-4536-83fa-4a5040674ad6")]
    [ComponentCategory("9d0e4100-4cce-4536-83fa-4a5040674ad6")]
    [Guid("0E0B56B8-C839-4dae-813A-2ECA5BF5F856")]
    public class PlComp_ZipOnTheFly : Microsoft.BizTalk.Component.Interop.IComponent, IBaseComponent, IPersistPropertyBag, IComponentUI
    {
        public IBaseMessage Execute(IPipelineContext pContext, IBaseMessage pInMsg)
        {
            List<string> lstFiles = new List<string>();
            var oStream = pInMsg.BodyPart.GetOriginalDataStream();
            if (!oStream.CanSeek)
            {
                MemoryStream oSeekableStream = new MemoryStream();
                oStream.CopyTo(oSeekableStream);
                oSeekableStream.Position = 0;
                oStream = oSeekableStream;
            }
            using (XmlReader oXmlReader = XmlReader.Create(oStream))
            {
                // IsStartElement is checked first because ReadElementContentAsString leaves the
                // reader on the node after the element; when the next path element follows
                // directly, ReadToFollowing alone would skip past it.
                while (oXmlReader.IsStartElement("path", "http://namespace.uri") || oXmlReader.ReadToFollowing("path", "http://namespace.uri"))
                {
                    string strValue = oXmlReader.ReadElementContentAsString();
                    // A path listed twice is kept once, in first-seen order.
                    if(!lstFiles.Contains(strValue))
                        lstFiles.Add(strValue);
                }
            }

            // The XmlReader left the stream at its end; rewinding lets the zip stream read the
            // whole XML as the metafile, and the stream is still open because Create was given no
            // settings that close it.
            oStream.Seek(0, SeekOrigin.Begin);
            OntheflyZipStream oZipStream = new OntheflyZipStream(oStream, "metafile.xml", lstFiles);

            // No zipping happens here; the archive is produced only when downstream components
            // read the new body.
            pInMsg.BodyPart.Data = oZipStream;

            pContext.ResourceTracker.AddResource(oZipStream);

            return pInMsg;
        }

        public IntPtr Icon
        {
            // A zero pointer means the component supplies no icon.
            get { return new System.IntPtr(); }
        }

        public System.Collections.IEnumerator Validate(object obj)
        {
            // Returning null reports no validation errors.
            return null;
        }

        public void GetClassID(out Guid classid)
        {
            // This must match the Guid attribute on the class.
            classid = new System.Guid("0E0B56B8-C839-4dae-813A-2ECA5BF5F856");
        }

        public void InitNew()
        {
        }

        /// <summary>
        /// No properties are persisted, so Load and Save do nothing.
        /// </summary>
        public virtual void Load(IPropertyBag propertyBag, int errlog)
        {

        }

        public virtual void Save(IPropertyBag propertyBag, bool fClearDirty, bool fSaveAllProperties)
        {
        }

        public string Description
        {
            get { return "Zip-Pipeline-Component"; }
        }
        public string Name
        {
            get { return "PlComp_ZipOnTheFly"; }
        }
        public string Version
        {
            get { return "1.0.0.0"; }
        }
    }
}

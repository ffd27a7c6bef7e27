// Stand-in for BizTalk Server, a host program that cannot be had here; not the real product.
// It holds the pipeline interfaces that PlComp_ZipOnTheFly implements and calls, with only
// those members, and the host's message, body part and pipeline context in their plainest form.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.BizTalk.Message.Interop;

namespace Microsoft.BizTalk.Message.Interop
{
    public interface IBaseMessagePart
    {
        Stream Data { get; set; }
        Stream GetOriginalDataStream();
    }

    public interface IBaseMessage
    {
        IBaseMessagePart BodyPart { get; }
    }

    /// <summary>
    /// The host's body part: it holds one stream, which Data and GetOriginalDataStream() both give.
    /// </summary>
    public class BaseMessagePart : IBaseMessagePart
    {
        public Stream Data { get; set; }

        public Stream GetOriginalDataStream()
        {
            return Data;
        }
    }

    public class BaseMessage : IBaseMessage
    {
        public BaseMessage(Stream oBody)
        {
            BodyPart = new BaseMessagePart() { Data = oBody };
        }

        public IBaseMessagePart BodyPart { get; private set; }
    }
}

namespace Microsoft.BizTalk.Component.Interop
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ComponentCategoryAttribute : Attribute
    {
        public ComponentCategoryAttribute(string strCategory)
        {
        }
    }

    public interface IComponent
    {
        IBaseMessage Execute(IPipelineContext pContext, IBaseMessage pInMsg);
    }

    public interface IBaseComponent
    {
        string Description { get; }
        string Name { get; }
        string Version { get; }
    }

    public interface IPropertyBag
    {
    }

    public interface IPersistPropertyBag
    {
        void GetClassID(out Guid classid);
        void InitNew();
        void Load(IPropertyBag propertyBag, int errlog);
        void Save(IPropertyBag propertyBag, bool fClearDirty, bool fSaveAllProperties);
    }

    public interface IComponentUI
    {
        IntPtr Icon { get; }
        System.Collections.IEnumerator Validate(object obj);
    }

    public interface IPipelineContext
    {
        ResourceTracker ResourceTracker { get; }
    }

    /// <summary>
    /// Keeps what a component adds, so that the host can dispose it when the message is done.
    /// </summary>
    public class ResourceTracker
    {
        public readonly List<object> Resources = new List<object>();

        public void AddResource(object oResource)
        {
            Resources.Add(oResource);
        }

        public void DisposeAll()
        {
            foreach (object oResource in Resources)
            {
                if (oResource is IDisposable)
                    ((IDisposable)oResource).Dispose();
            }
            Resources.Clear();
        }
    }

    public class PipelineContext : IPipelineContext
    {
        public ResourceTracker ResourceTracker { get; } = new ResourceTracker();
    }
}

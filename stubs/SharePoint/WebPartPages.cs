// Stands in for SharePoint (Microsoft.SharePoint.dll): the filter connection contracts and the
// property builder attribute of SharePoint's web part pages.
using System;
using System.Collections.ObjectModel;

namespace Microsoft.SharePoint.WebPartPages
{
    public interface ITransformableFilterValues
    {
        bool AllowAllValue { get; }
        bool AllowEmptyValue { get; }
        bool AllowMultipleValues { get; }
        string ParameterName { get; }
        ReadOnlyCollection<string> ParameterValues { get; }
    }

    public interface IFilterValues
    {
        string ParameterName { get; }
        ReadOnlyCollection<string> ParameterValues { get; }
        void SetConsumerParameters(ReadOnlyCollection<ConsumerParameter> parameters);
    }

    [Flags]
    public enum ConsumerParameterCapabilities
    {
        None = 0,
        SupportsSingleValue = 1,
        SupportsMultipleValues = 2,
        SupportsAllValue = 4,
        SupportsEmptyValue = 8
    }

    public class ConsumerParameter
    {
        private readonly string name;
        private readonly ConsumerParameterCapabilities capabilities;

        public ConsumerParameter(string name, ConsumerParameterCapabilities capabilities)
        {
            this.name = name;
            this.capabilities = capabilities;
        }

        public string Name
        {
            get { return name; }
        }

        public ConsumerParameterCapabilities Capabilities
        {
            get { return capabilities; }
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class HtmlDesignerAttribute : Attribute
    {
        private readonly string url;

        public HtmlDesignerAttribute(string url)
        {
            this.url = url;
        }

        public string Url
        {
            get { return url; }
        }

        public string DialogFeatures { get; set; }

        public string HtmlEditorBuilderType { get; set; }
    }
}

// Stand-in for the host framework's processing API (Thermo.Magellan.BL.Processing): not the real
// host, only the types and members that the node calls, so that it builds and runs under example/.
using System;
using System.Collections;
using System.Collections.Generic;
using Thermo.Magellan.BL.Data;

namespace Thermo.Magellan.BL.Processing
{
    public enum StandardLicenseTypes { GPL }

    public enum UsageConstraint { WhenPreviousNodeAndWorkflowMatch }

    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessingNodeAttribute : Attribute
    {
        public ProcessingNodeAttribute(string id) { }
        public string Category { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public int MainVersion { get; set; }
        public int MinorVersion { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class LegalInformationAttribute : Attribute
    {
        public StandardLicenseTypes LicenseType { get; set; }
        public string LegalNotice { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class ProcessingNodeConstraintsAttribute : Attribute
    {
        public UsageConstraint UsageConstraint { get; set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class ParameterInfoAttribute : Attribute
    {
        public int Position { get; set; }
        public string Category { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string DefaultValue { get; set; }
        public string MinimumValue { get; set; }
        public string MaximumValue { get; set; }
        public string Subset { get; set; }
        public bool IsAdvanced { get; set; }
        public ParameterPurpose IntendedPurpose { get; set; }
        public Type UnderlyingType { get; set; }
        public bool IsMultiSelect { get; set; }
    }

    public class IndependetProgressInfo
    {
        public IndependetProgressInfo(TimeSpan interval, int steps) { }
    }

    public class ProcessingMessage
    {
        public ProcessingMessage(ProcessingNode node, int minimum, int maximum, int value, string tag)
        {
            Value = value;
            Tag = tag;
        }

        public int Value { get; }
        public string Tag { get; }
    }

    public class ResultsArguments : EventArgs { }

    public interface IPeptideAssignmentsObserver { }

    public interface IResultsObserver
    {
        void OnResultsSent(object sender, ResultsArguments eventArgs);
        void OnAllResultsSent(object sender, EventArgs eventArgs);
        void OnProcessingFinished(object sender, EventArgs eventArgs);
    }

    /// <summary>
    /// Base of a processing node. Every message the node sends goes to <see cref="MessageSink"/>,
    /// which the host sets.
    /// </summary>
    public abstract class ProcessingNode
    {
        public HostServices ProcessingServices { get; set; }
        public int WorkflowID { get; set; }
        public int ProcessingNodeNumber { get; set; }
        public Action<string> MessageSink { get; set; }

        public virtual Hashtable SetParameters(IDictionary<string, ProcessingNodeParameter> parameters) => null;

        public void SendProcessingMessage(string message) => MessageSink?.Invoke(message);

        public void SendProcessingMessage(ProcessingMessage message) => MessageSink?.Invoke($"Progress: {message.Value}%");

        public void SendProcessingErrorMessage(string format, params object[] args) => MessageSink?.Invoke("Error: " + string.Format(format, args));
    }
}

namespace Thermo.Magellan.BL.Processing.Interfaces
{
    public interface IProcessingNode
    {
        string DisplayName { get; }
        int ProcessingNodeNumber { get; }
    }
}

namespace Thermo.Magellan.Exceptions
{
    public class MagellanProcessingException : Exception
    {
        public MagellanProcessingException(string message) : base(message) { }
    }
}

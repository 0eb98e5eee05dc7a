/*
 * Drives the service end to end. A class fixture starts a TdsServer on the connection string's
 * port and opens the host as Program does. Each test sends one Notification through a WCF client
 * and compares the stored-procedure calls recorded in the static TdsServer.Calls against expected
 * strings. Calls is shared and filled from connection threads, so it is cleared before each test
 * and read under a lock. A TextWriterTraceListener captures Trace output, so tests can also assert
 * on logged errors and IWTrace lines.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Xml.Serialization;
using Lagash.Xacml.Core.Policy;
using MinoTia.Tracing;
using SqlServerStandIn;
using Xunit;

namespace MinoTia.Security.Authorization.AuthorizationSubscriber.Tests
{
    /// <summary>
    /// The SQL Server stand-in on the port that the connection string names, and the service
    /// opened as Program opens it, with a WCF client as the sending service has.
    /// </summary>
    public class ServiceFixture : IDisposable
    {
        public readonly ServiceHost Host;
        public readonly IAuthorizationSubscriber Client;

        public ServiceFixture()
        {
            string dataSource = new System.Data.SqlClient.SqlConnectionStringBuilder(ConfigurationManager.ConnectionStrings["Authorization"].ConnectionString).DataSource;
            new TdsServer().Start(int.Parse(dataSource.Split(',')[1]));
            Host = Program.Open();
            // The client uses a default BasicHttpBinding against the first configured endpoint, so
            // that endpoint has to accept it.
            Client = new ChannelFactory<IAuthorizationSubscriber>(new BasicHttpBinding(), Host.Description.Endpoints[0].Address).CreateChannel();
        }

        public void Dispose()
        {
            Host.Close();
        }
    }

    public class NotificationTests : IClassFixture<ServiceFixture>, IDisposable
    {
        /// <summary>
        /// These GUIDs are written in the lowercase hyphenated form that Guid.ToString produces.
        /// That is how the TdsServer prints a uniqueidentifier parameter, so expected calls can be
        /// compared as text.
        /// </summary>
        const string R1 = "6f1c2d3e-0000-4000-8000-000000000001", R2 = "6f1c2d3e-0000-4000-8000-000000000002";
        const string A1 = "aa000000-0000-4000-8000-000000000001", A2 = "aa000000-0000-4000-8000-000000000002";
        const string T1 = "bb000000-0000-4000-8000-000000000001";

        static readonly string[][] Roles = { new[] { R1, "Auditors", "alice" }, new[] { R2, "Clerks", "bob" } };
        static readonly string[][] Resources = { new[] { "/orders", "*.aspx" }, new[] { "/invoices", "*" } };
        static readonly string[][] Actions = { new[] { A1, "Read" }, new[] { A2, "Write" } };

        readonly ServiceFixture service;
        readonly StringWriter trace = new StringWriter();
        readonly TextWriterTraceListener listener;

        public NotificationTests(ServiceFixture service)
        {
            this.service = service;
            // xUnit builds a new instance per test, so this runs before every test.
            lock (TdsServer.Calls) TdsServer.Calls.Clear();
            listener = new TextWriterTraceListener(trace);
            Trace.Listeners.Add(listener);
        }

        public void Dispose()
        {
            // Trace.Listeners is global, so the listener must leave with the test or later tests
            // would write into this StringWriter.
            Trace.Listeners.Remove(listener);
        }

        /// <summary>
        /// Sends one Notification and returns the stored-procedure calls that the database received.
        /// </summary>
        string[] Send(string policyId, string target)
        {
            // The target is spliced in raw and must be well-formed XML. The document is
            // deserialized here and sent as an object, which WCF then serializes again.
            string xml = "<PolicyDocumentReadWrite><Policy PolicyId='" + policyId + "'><Target>" + target + "</Target></Policy></PolicyDocumentReadWrite>";
            service.Client.Notification((PolicyDocumentReadWrite)new XmlSerializer(typeof(PolicyDocumentReadWrite)).Deserialize(new StringReader(xml)));
            // Returns every call recorded since the constructor cleared the list, not only the
            // calls caused by this Send.
            lock (TdsServer.Calls) return TdsServer.Calls.Select(c => c.ToString()).ToArray();
        }

        /// <summary>
        /// "&lt;Subjects&gt;&lt;Subject&gt;&lt;Match AttributeId='roleId'&gt;..." with one item per row, the
        /// row's values matched to the attribute ids in order.
        /// </summary>
        static string Items(string kind, string[] attributeIds, params string[][] rows)
        {
            // For example, Items("Action", {"taskId","taskName"}, {A1,"Read"}) yields
            // <Actions><Action><Match AttributeId='taskId'>A1</Match><Match
            // AttributeId='taskName'>Read</Match></Action></Actions>. Each row needs at least as
            // many values as there are ids, and extra values are ignored.
            return "<" + kind + "s>" + string.Concat(rows.Select(row => "<" + kind + ">"
                + string.Concat(attributeIds.Select((id, i) => "<Match AttributeId='" + id + "'>" + row[i] + "</Match>"))
                + "</" + kind + ">")) + "</" + kind + "s>";
        }

        [Fact]
        public void UnknownPolicyIdIsLoggedAndTheCallReturns()
        {
            // The client call returns normally for an unknown PolicyId, so the failure can be seen
            // only in the captured trace.
            Assert.Empty(Send("NoSuchChange", Items("Subject", new[] { "roleId" }, Roles)));
            Assert.Contains("====================", trace.ToString());
            Assert.Contains("System.NullReferenceException", trace.ToString());
        }

        [Theory]
        [InlineData("AddRole", "AUTHZ_INS_ROLE @ID={0} @NAME={1}")]
        [InlineData("UpdateRole", "AUTHZ_UPD_ROLE @ID={0} @NAME={1}")]
        [InlineData("DeleteRole", "AUTHZ_DEL_ROLE @ID={0}")]
        [InlineData("AssignUser", "AUTHZ_INS_USER_ROLE @USER_ID={2} @ROLE_ID={0}")]
        [InlineData("DeassignUser", "AUTHZ_DEL_USER_ROLE @USER_ID={2} @ROLE_ID={0}")]
        public void SubjectChangesCallOncePerSubject(string policyId, string call)
        {
            // Each role string[] is passed whole as string.Format's params object[] argument list.
            // AddRole with Roles[0] therefore expects "AUTHZ_INS_ROLE @ID=" + R1 + "
            // @NAME=Auditors", one call per role in row order.
            string[] calls = Send(policyId, Items("Subject", new[] { "roleId", "roleName", "userId" }, Roles));
            Assert.Equal(Roles.Select(role => string.Format(call, role)), calls);
        }

        [Theory]
        [InlineData("AddTask", "task", "AUTHZ_INS_ACTION @ID={0} @NAME={1} @IS_GROUP=True")]
        [InlineData("UpdateTask", "task", "AUTHZ_UPD_ACTION @ID={0} @NAME={1}")]
        [InlineData("DeleteTask", "task", "AUTHZ_DEL_ACTION @ID={0}")]
        [InlineData("AddOperation", "operation", "AUTHZ_INS_ACTION @ID={0} @NAME={1} @IS_GROUP=False")]
        [InlineData("UpdateOperation", "operation", "AUTHZ_UPD_ACTION @ID={0} @NAME={1}")]
        [InlineData("DeleteOperation", "operation", "AUTHZ_DEL_ACTION @ID={0}")]
        public void ActionChangesCallOncePerAction(string policyId, string kind, string call)
        {
            // The attribute ids follow kind, for example taskId and taskName. The expected
            // @IS_GROUP prints the bit as True for tasks and False for operations.
            string[] calls = Send(policyId, Items("Action", new[] { kind + "Id", kind + "Name" }, Actions));
            Assert.Equal(Actions.Select(action => string.Format(call, action)), calls);
        }

        [Theory]
        [InlineData("AssignOperations", "AUTHZ_INS_ACTION_GROUP")]
        [InlineData("DeassignOperations", "AUTHZ_DEL_ACTION_GROUP")]
        public void OperationChangesLinkEachOperationToTheTask(string policyId, string procedure)
        {
            // The task's Action sits between the two operations, yet both expected calls pair
            // their operation with T1 in order.
            string target = "<Actions><Action><Match AttributeId='operationId'>" + A1 + "</Match></Action>"
                + "<Action><Match AttributeId='taskId'>" + T1 + "</Match></Action>"
                + "<Action><Match AttributeId='operationId'>" + A2 + "</Match></Action></Actions>";
            Assert.Equal(new[] { procedure + " @GROUP_ID=" + T1 + " @ACTION_ID=" + A1, procedure + " @GROUP_ID=" + T1 + " @ACTION_ID=" + A2 }, Send(policyId, target));
        }

        [Theory]
        [InlineData("GrantPermission", "AUTHZ_INS_POLICY @RESOURCE_ROOT={0} @RESOURCE_EXTENSION={1} @ROLE_ID={2} @ACTION_ID={3}")]
        [InlineData("InsertPermissionForResourceAndOperation", "AUTHZ_INS_POLICY @RESOURCE_ROOT={0} @RESOURCE_EXTENSION={1} @ROLE_ID={2} @ACTION_ID={3}")]
        [InlineData("DeletePermissionForResourceAndOperation", "AUTHZ_DEL_POLICY @RESOURCE_ROOT={0} @RESOURCE_EXTENSION={1} @ROLE_ID={2} @ACTION_ID={3}")]
        [InlineData("RevokePermission", "AUTHZ_DEL_POLICY_BY_ACTIONNAME @RESOURCE_ROOT={0} @RESOURCE_EXTENSION={1} @ROLE_ID={2} @ACTION_NAME={4}")]
        public void PermissionChangesCallForEachRoleResourceAndAction(string policyId, string call)
        {
            // Two roles, two resources and two actions give eight expected calls. The action
            // varies fastest, then the resource, then the role.
            string[] calls = Send(policyId, Items("Subject", new[] { "roleId" }, Roles)
                + Items("Resource", new[] { "resourceRoot", "resourceExtension" }, Resources)
                + Items("Action", new[] { "actionId", "actionName" }, Actions));
            Assert.Equal(from role in Roles from resource in Resources from action in Actions
                         select string.Format(call, resource[0], resource[1], role[0], action[0], action[1]), calls);
        }

        [Fact]
        public void ClearChangesEmptyTheStoreAndEachResource()
        {
            Assert.Equal(new[] { "AUTHZ_CLEAR_ALL_POLICIES" }, Send("ClearAll", ""));
            // Clearing here leaves the second assertion with only the per-resource calls.
            lock (TdsServer.Calls) TdsServer.Calls.Clear();
            Assert.Equal(Resources.Select(r => "AUTHZ_CLEAR_PERMISSIONS_FOR_RESOURCE @RESOURCE_ROOT=" + r[0] + " @RESOURCE_EXTENSION=" + r[1]),
                Send("ClearPermissionsForResource", Items("Resource", new[] { "resourceRoot", "resourceExtension" }, Resources)));
        }

        [Theory]
        [InlineData("AddRole")]
        [InlineData("UpdateRole")]
        [InlineData("DeleteRole")]
        [InlineData("AddTask")]
        [InlineData("UpdateTask")]
        [InlineData("DeleteTask")]
        [InlineData("AddOperation")]
        [InlineData("UpdateOperation")]
        [InlineData("DeleteOperation")]
        [InlineData("AssignOperations")]
        [InlineData("DeassignOperations")]
        [InlineData("GrantPermission")]
        [InlineData("RevokePermission")]
        [InlineData("InsertPermissionForResourceAndOperation")]
        [InlineData("DeletePermissionForResourceAndOperation")]
        [InlineData("ClearPermissionsForResource")]
        [InlineData("AssignUser")]
        [InlineData("DeassignUser")]
        public void FailureInAChangeReachesNotificationsLog(string policyId)
        {
            // Every item has no Match, so every dictionary is empty. The test expects no stored
            // calls and a stack trace through that change's SavePolicy.
            Assert.Empty(Send(policyId, "<Subjects><Subject/></Subjects><Resources><Resource/></Resources><Actions><Action/></Actions>"));
            Assert.Contains("====================", trace.ToString());
            Assert.Contains("at MinoTia.Security.Authorization.AuthorizationSubscriber." + policyId + "PolicyStorage.SavePolicy", trace.ToString());
        }

        [Fact]
        public void MalformedGuidStopsTheItemsAfterIt()
        {
            // The middle id is not a GUID. Only the first role is expected, so processing stops at
            // the bad item rather than skipping it.
            string[] calls = Send("AddRole", Items("Subject", new[] { "roleId", "roleName" }, Roles[0], new[] { "not-a-guid", "Broken" }, Roles[1]));
            Assert.Equal(new[] { "AUTHZ_INS_ROLE @ID=" + R1 + " @NAME=Auditors" }, calls);
            Assert.Contains("Guid", trace.ToString());
        }

        [Fact]
        public void AssignOperationsWithoutTaskStoresNothing()
        {
            // With no taskId among the actions, nothing is expected to be stored and a
            // null-reference message is expected in the trace.
            Assert.Empty(Send("AssignOperations", Items("Action", new[] { "operationId" }, Actions)));
            Assert.Contains("Object reference", trace.ToString());
        }

        [Fact]
        public void IWTraceSwitchWritesEntryAndExitLines()
        {
            // The switch is static and shared, so finally turns it off again to keep entry and
            // exit lines out of other tests' traces.
            IWTrace.Switch.Enabled = true;
            try
            {
                Send("DeleteRole", Items("Subject", new[] { "roleId" }, Roles[0]));
            }
            finally
            {
                IWTrace.Switch.Enabled = false;
            }
            Assert.Contains("Entry MinoTia.Security.Authorization.AuthorizationSubscriber.AuthorizationSubscriber.Notification", trace.ToString());
            Assert.Contains("Exit MinoTia.Security.Authorization.DataUtil.DB.ExecuteNonQuery", trace.ToString());
        }
    }
}

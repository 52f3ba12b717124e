// Stand-in for the Dynamics CRM organization server, the host Solution.Cmd.Helper deploys to. It is
// not the product: it holds one organization in memory and answers, in SOAP 1.1 as WCF's
// BasicHttpBinding speaks it, the organization service requests that the tool sends.
namespace CrmServer
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Runtime.Serialization;
    using System.Text;
    using System.Threading;
    using System.Xml;
    using System.Xml.Linq;

    using Microsoft.Crm.Sdk.Messages;
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Query;

    class Program
    {
        const string ServicePath = "/XRMServices/2011/Organization.svc/";

        static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";

        static readonly XNamespace Services = "http://schemas.microsoft.com/xrm/2011/Contracts/Services";

        /// <summary>
        /// The organization's records by entity name, then id. Every access takes the lock on it.
        /// </summary>
        static readonly Dictionary<string, Dictionary<Guid, Entity>> Tables = new Dictionary<string, Dictionary<Guid, Entity>>()
        {
            { "solution", new Dictionary<Guid, Entity>() },
            { "importjob", new Dictionary<Guid, Entity>() }
        };

        /// <summary>
        /// The zip each solution was imported from, by solution id.
        /// </summary>
        static readonly Dictionary<Guid, byte[]> SolutionFiles = new Dictionary<Guid, byte[]>();

        /// <summary>
        /// How long each step of an import takes, in milliseconds.
        /// </summary>
        static int Pause;

        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("Usage: mono CrmServer.exe http://127.0.0.1:PORT/org [pause-ms]");

                return 2;
            }

            // The resolver finds the message types by name only in the assemblies already loaded.
            GC.KeepAlive(typeof(ImportSolutionRequest).Assembly);

            Pause = args.Length > 1 ? int.Parse(args[1]) : 0;

            HttpListener listener = new HttpListener();

            listener.Prefixes.Add(args[0].TrimEnd('/') + ServicePath);

            listener.Start();

            Console.WriteLine("Serving {0}{1}", args[0].TrimEnd('/'), ServicePath);

            while (true)
            {
                HttpListenerContext context = listener.GetContext();

                new Thread(() => Handle(context)).Start();
            }
        }

        /// <summary>
        /// Answers one SOAP request: the body's element names the operation, its children are the
        /// parameters.
        /// </summary>
        static void Handle(HttpListenerContext context)
        {
            string operation = "request";
            object result = null;
            Exception error = null;

            try
            {
                XElement call = XDocument.Load(context.Request.InputStream).Root.Element(Soap + "Body").Elements().First();

                operation = call.Name.LocalName;

                // Only Execute, RetrieveMultiple, Retrieve and Delete are answered. Create,
                // Update, Associate and Disassociate, which the organization service also offers,
                // end in a fault here.
                switch (operation)
                {
                    case "Execute":
                        OrganizationRequest request = Read<OrganizationRequest>(call.Element(Services + "request"));
                        Console.WriteLine("Execute {0}", request.RequestName);
                        result = Execute(request);
                        break;

                    case "RetrieveMultiple":
                        QueryExpression query = (QueryExpression)Read<QueryBase>(call.Element(Services + "query"));
                        Console.WriteLine("RetrieveMultiple {0}", query.EntityName);
                        result = RetrieveMultiple(query);
                        break;

                    case "Retrieve":
                    case "Delete":
                        string entityName = (string)call.Element(Services + "entityName");
                        Guid id = (Guid)call.Element(Services + "id");
                        Console.WriteLine("{0} {1} {2}", operation, entityName, id);
                        lock (Tables)
                        {
                            if (operation == "Delete")
                            {
                                Delete(entityName, id);
                            }
                            else
                            {
                                result = Project(Find(entityName, id), Read<ColumnSet>(call.Element(Services + "columnSet")));
                            }
                        }
                        break;

                    default:
                        throw new NotSupportedException(string.Format("The stand-in does not serve {0}", operation));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("  fault: {0}", ex.Message);

                error = ex;
            }

            try
            {
                Reply(context, operation, result, error);
            }
            catch (Exception ex)
            {
                // The client went away before the answer, as a stopped tool does during an import.
                Console.WriteLine("  not answered: {0}", ex.Message);
            }
        }

        static DataContractSerializer Serializer(Type type, XName name)
        {
            return new DataContractSerializer(type, name.LocalName, name.NamespaceName, null, int.MaxValue, false, false, null, new KnownTypesResolver());
        }

        static T Read<T>(XElement parameter)
        {
            using (XmlReader reader = parameter.CreateReader())
            {
                return (T)Serializer(typeof(T), parameter.Name).ReadObject(reader);
            }
        }

        /// <summary>
        /// Writes the operation's result, or a SOAP 1.1 fault carrying an OrganizationServiceFault.
        /// </summary>
        static void Reply(HttpListenerContext context, string operation, object result, Exception error)
        {
            context.Response.ContentType = "text/xml; charset=utf-8";

            context.Response.StatusCode = error == null ? 200 : 500;

            using (XmlWriter writer = XmlWriter.Create(context.Response.OutputStream, new XmlWriterSettings() { Encoding = new UTF8Encoding(false) }))
            {
                writer.WriteStartElement("s", "Envelope", Soap.NamespaceName);
                writer.WriteStartElement("s", "Body", Soap.NamespaceName);

                if (error != null)
                {
                    writer.WriteStartElement("s", "Fault", Soap.NamespaceName);
                    writer.WriteElementString("faultcode", "s:Client");
                    writer.WriteElementString("faultstring", error.Message);
                    writer.WriteStartElement("detail");
                    Serializer(typeof(OrganizationServiceFault), XName.Get("OrganizationServiceFault", KnownTypesResolver.XrmContracts2011))
                        .WriteObject(writer, new OrganizationServiceFault() { Message = error.Message, Timestamp = DateTime.UtcNow });
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                else
                {
                    writer.WriteStartElement(operation + "Response", Services.NamespaceName);

                    if (result != null)
                    {
                        Serializer(result is OrganizationResponse ? typeof(OrganizationResponse) : result.GetType(), Services + (operation + "Result")).WriteObject(writer, result);
                    }

                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.WriteEndElement();
            }

            context.Response.Close();
        }

        static OrganizationResponse Execute(OrganizationRequest request)
        {
            OrganizationResponse response;

            // Only these four messages are run; any other request that the organization service
            // would serve ends in a fault here.
            switch (request.RequestName)
            {
                case "ImportSolution":
                    return Import((Guid)request["ImportJobId"], (byte[])request["CustomizationFile"]);

                case "ExportSolution":
                    response = new ExportSolutionResponse();
                    response["ExportSolutionFile"] = Export(request);
                    return response;

                case "RetrieveFormattedImportJobResults":
                    response = new RetrieveFormattedImportJobResultsResponse();
                    lock (Tables)
                    {
                        response["FormattedResults"] = Find("importjob", (Guid)request["ImportJobId"]).GetAttributeValue<string>("data");
                    }
                    return response;

                case "PublishAllXml":
                    lock (Tables)
                    {
                        Console.WriteLine("  published all customizations at {0:u}: {1} solutions", DateTime.UtcNow, Tables["solution"].Count);
                    }
                    return new PublishAllXmlResponse();

                default:
                    throw new NotSupportedException(string.Format("The stand-in does not serve {0}", request.RequestName));
            }
        }

        /// <summary>
        /// Creates the import job and runs it on its own thread, so that it goes on when the client
        /// goes away; the request answers when the job ends.
        /// </summary>
        static OrganizationResponse Import(Guid jobId, byte[] file)
        {
            Entity job = new Entity("importjob") { Id = jobId };

            job["importjobid"] = jobId;
            job["progress"] = 0.0;
            job["startedon"] = DateTime.UtcNow;

            lock (Tables)
            {
                Tables["importjob"][jobId] = job;
            }

            string error = null;

            Thread worker = new Thread(() => error = RunImport(job, file));

            worker.Start();

            worker.Join();

            if (error != null)
            {
                throw new InvalidDataException(error);
            }

            return new ImportSolutionResponse();
        }

        /// <summary>
        /// Takes one step per zip entry, then stores the solution by its unique name and ends the
        /// job with its formatted results. Returns the reason when the file is no solution zip.
        /// </summary>
        static string RunImport(Entity job, byte[] file)
        {
            XElement results = new XElement("importjob");
            string error = null;

            try
            {
                using (ZipArchive zip = new ZipArchive(new MemoryStream(file)))
                {
                    ZipArchiveEntry manifestEntry = zip.GetEntry("solution.xml");

                    if (manifestEntry == null)
                    {
                        throw new InvalidDataException("The file holds no solution.xml.");
                    }

                    XElement manifest = XElement.Load(manifestEntry.Open()).Element("SolutionManifest");
                    string uniqueName = (string)manifest.Element("UniqueName");

                    if (string.IsNullOrEmpty(uniqueName))
                    {
                        throw new InvalidDataException("solution.xml names no UniqueName.");
                    }

                    results.Add(new XAttribute("solution", uniqueName));

                    // Each zip entry is reported as a success without its content being read, so
                    // no component of the solution is created, unlike a real import.
                    for (int i = 0; i < zip.Entries.Count; i++)
                    {
                        lock (Tables)
                        {
                            job["progress"] = 100.0 * i / zip.Entries.Count;
                        }

                        Thread.Sleep(Pause);

                        results.Add(new XElement("entry", new XAttribute("name", zip.Entries[i].FullName), new XAttribute("result", "success")));
                    }

                    lock (Tables)
                    {
                        Entity solution = Tables["solution"].Values.FirstOrDefault(s => s.GetAttributeValue<string>("uniquename") == uniqueName)
                            ?? new Entity("solution") { Id = Guid.NewGuid() };

                        solution["solutionid"] = solution.Id;
                        solution["uniquename"] = uniqueName;
                        solution["friendlyname"] = manifest.Descendants("LocalizedName").Select(n => (string)n.Attribute("description")).FirstOrDefault() ?? uniqueName;
                        solution["version"] = (string)manifest.Element("Version");
                        solution["ismanaged"] = (string)manifest.Element("Managed") == "1";
                        solution["installedon"] = DateTime.UtcNow;

                        Tables["solution"][solution.Id] = solution;
                        SolutionFiles[solution.Id] = file;
                        job["solutionname"] = uniqueName;
                    }
                }

                results.Add(new XAttribute("result", "success"));
            }
            catch (Exception ex)
            {
                error = string.Format("The import file is no solution zip: {0}", ex.Message);

                results.Add(new XAttribute("result", "failure"), new XAttribute("error", error));
            }

            lock (Tables)
            {
                if (error == null)
                {
                    job["progress"] = 100.0;
                }

                job["data"] = results.ToString();
                job["completedon"] = DateTime.UtcNow;
            }

            Console.WriteLine("  import job {0} ended: {1}", job.Id, error ?? "success");

            return error;
        }

        /// <summary>
        /// The stored zip of the named solution, its solution.xml carrying Managed as asked and the
        /// Export*Settings flags that were asked.
        /// </summary>
        static byte[] Export(OrganizationRequest request)
        {
            string name = (string)request["SolutionName"];
            byte[] file;

            lock (Tables)
            {
                Entity solution = Tables["solution"].Values.FirstOrDefault(s => s.GetAttributeValue<string>("uniquename") == name);

                if (solution == null)
                {
                    throw new KeyNotFoundException(string.Format("The solution {0} does not exist.", name));
                }

                file = SolutionFiles[solution.Id];
            }

            // The zip returned is the one stored at import, with Managed rewritten and an
            // ExportSettings element listing the flags that were asked, whereas the server builds
            // the zip from the organization's current components.
            MemoryStream output = new MemoryStream();

            using (ZipArchive source = new ZipArchive(new MemoryStream(file)))
            using (ZipArchive target = new ZipArchive(output, ZipArchiveMode.Create, true))
            {
                foreach (ZipArchiveEntry entry in source.Entries)
                {
                    using (Stream from = entry.Open())
                    using (Stream to = target.CreateEntry(entry.FullName).Open())
                    {
                        if (entry.FullName != "solution.xml")
                        {
                            from.CopyTo(to);

                            continue;
                        }

                        XDocument document = XDocument.Load(from);
                        XElement manifest = document.Root.Element("SolutionManifest");

                        manifest.SetElementValue("Managed", (bool)request["Managed"] ? 1 : 0);
                        manifest.Add(new XElement("ExportSettings", request.Parameters.Where(p => p.Key.StartsWith("Export") && true.Equals(p.Value)).Select(p => new XElement(p.Key))));
                        document.Save(to);
                    }
                }
            }

            return output.ToArray();
        }

        /// <summary>
        /// The records of the query's entity that meet all of its conditions: Equal or Null.
        /// </summary>
        static EntityCollection RetrieveMultiple(QueryExpression query)
        {
            lock (Tables)
            {
                // Only the top-level conditions are checked, and all of them must hold. The
                // filter's operator, nested filters, link entities, orders and paging are ignored
                // here, unlike on the server.
                return new EntityCollection(Table(query.EntityName).Values
                    .Where(record => query.Criteria.Conditions.All(condition => Matches(record, condition)))
                    .Select(record => Project(record, query.ColumnSet))
                    .ToList()) { EntityName = query.EntityName };
            }
        }

        static bool Matches(Entity record, ConditionExpression condition)
        {
            switch (condition.Operator)
            {
                case ConditionOperator.Equal:
                    return record.Contains(condition.AttributeName) && record[condition.AttributeName].Equals(condition.Values[0]);

                case ConditionOperator.Null:
                    return !record.Contains(condition.AttributeName);

                default:
                    throw new NotSupportedException(string.Format("The stand-in does not serve the condition {0}", condition.Operator));
            }
        }

        static void Delete(string entityName, Guid id)
        {
            Find(entityName, id);

            Table(entityName).Remove(id);

            SolutionFiles.Remove(id);
        }

        /// <summary>
        /// Only solution and importjob records exist; any other entity name is refused here rather
        /// than looked up as the server would.
        /// </summary>
        static Dictionary<Guid, Entity> Table(string entityName)
        {
            Dictionary<Guid, Entity> table;

            if (!Tables.TryGetValue(entityName, out table))
            {
                throw new NotSupportedException(string.Format("The stand-in holds no entity {0}", entityName));
            }

            return table;
        }

        static Entity Find(string entityName, Guid id)
        {
            Entity record;

            if (!Table(entityName).TryGetValue(id, out record))
            {
                throw new KeyNotFoundException(string.Format("{0} With Id = {1} Does Not Exist", entityName, id));
            }

            return record;
        }

        /// <summary>
        /// A copy of the record with only the asked columns that it holds.
        /// </summary>
        static Entity Project(Entity record, ColumnSet columns)
        {
            Entity copy = new Entity(record.LogicalName) { Id = record.Id };

            foreach (KeyValuePair<string, object> attribute in record.Attributes)
            {
                if (columns.AllColumns || columns.Columns.Contains(attribute.Key))
                {
                    copy[attribute.Key] = attribute.Value;
                }
            }

            return copy;
        }
    }
}

// Stand-in for the repository server's search plans (/+LF/searchplan): named search queries, each
// kept with whether it is disabled and answered with its execution plan, which this stand-in
// writes from its own search language as the search's execution plan is written (the entries
// scanned, then how many each term leaves, over the entries stored now). GET lists them
// (LF:search-plans) or reads one named by ?id= or by name (LF:search-plan); POST adds one; PUT
// changes the elements it sends; DELETE removes one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Obnevio.Stubs.RepositoryServer
{
    internal sealed class SearchPlanDef
    {
        public int Id;
        public string Name;
        public string Query = "";
        public bool Disabled;
    }

    public sealed partial class RepositoryServer
    {
        private readonly List<SearchPlanDef> searchPlans = new List<SearchPlanDef>();
        private int nextSearchPlanId = 1;

        private Response SearchPlanRequest(Request request, List<string> rest)
        {
            SearchPlanDef plan = FindSearchPlan(request, rest);
            switch (request.Method)
            {
                case "GET":
                    return Xml(200, plan != null ? SearchPlanXml(plan) : new XElement(Cr + "search-plans", LfPrefix(), searchPlans.Select(SearchPlanXml)));
                case "POST":
                    plan = new SearchPlanDef();
                    ChangeSearchPlan(plan, ParseBody(request));
                    plan.Id = nextSearchPlanId++;
                    searchPlans.Add(plan);
                    return Xml(201, SearchPlanXml(plan));
                case "PUT":
                    ChangeSearchPlan(NamedSearchPlan(plan), ParseBody(request));
                    return Xml(200, SearchPlanXml(plan));
                case "DELETE":
                    searchPlans.Remove(NamedSearchPlan(plan));
                    return new Response(204);
            }
            throw new RepositoryError(405, ErrorCode.UnrecognizedOperation, request.Method + " on search plans");
        }

        /// <summary>
        /// The plan a request names by ?id= or by the path segment after the area; null when it
        /// names none.
        /// </summary>
        private SearchPlanDef FindSearchPlan(Request request, List<string> rest)
        {
            string id = request.QueryValue("id");
            if (id == null && rest.Count == 0)
            {
                return null;
            }
            SearchPlanDef plan = id != null
                ? searchPlans.FirstOrDefault(p => p.Id.ToString(CultureInfo.InvariantCulture) == id)
                : searchPlans.FirstOrDefault(p => string.Equals(p.Name, rest[0], StringComparison.OrdinalIgnoreCase));
            if (plan == null)
            {
                throw RepositoryError.NotFound("Search plan " + (id ?? rest[0]));
            }
            return plan;
        }

        private static SearchPlanDef NamedSearchPlan(SearchPlanDef plan)
        {
            if (plan == null)
            {
                throw RepositoryError.BadRequest(ErrorCode.InvalidName, "No search plan named.");
            }
            return plan;
        }

        /// <summary>
        /// Takes the name, query and disabled flag the body sends; the name must be given and
        /// unique, and a query that is not empty must be one this stand-in can run.
        /// </summary>
        private void ChangeSearchPlan(SearchPlanDef plan, XElement body)
        {
            string name = (string)body.Element(Cr + "search-plan-name") ?? plan.Name;
            string query = (string)body.Element(Cr + "search-plan-query") ?? plan.Query;
            if (string.IsNullOrEmpty(name))
            {
                throw RepositoryError.BadRequest(ErrorCode.InvalidName, "A search plan needs a name.");
            }
            if (searchPlans.Any(p => p != plan && string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)))
            {
                throw new RepositoryError(409, ErrorCode.AlreadyExists, "Search plan \"" + name + "\" already exists");
            }
            if (query.Length > 0)
            {
                ParseQuery(query);
            }
            plan.Name = name;
            plan.Query = query;
            plan.Disabled = ((string)body.Element(Cr + "search-plan-disabled") ?? (plan.Disabled ? "1" : "0")) == "1";
        }

        private XElement SearchPlanXml(SearchPlanDef plan)
        {
            StringBuilder executionPlan = new StringBuilder();
            if (plan.Query.Length > 0)
            {
                Filter(plan.Query, repository.Entries.Values.Where(e => e.Parent != null), executionPlan);
            }
            return new XElement(Cr + "search-plan", LfPrefix(),
                new XElement(Cr + "search-plan-id", plan.Id),
                new XElement(Cr + "search-plan-name", plan.Name),
                new XElement(Cr + "search-plan-query", plan.Query),
                new XElement(Cr + "search-plan-disabled", plan.Disabled ? 1 : 0),
                new XElement(Cr + "search-plan-plan", executionPlan.ToString()));
        }
    }
}

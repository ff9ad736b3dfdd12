using System.Collections.Generic;

namespace CoreData.Rest.Contracts.Outlook
{
	/// <summary>
	/// A project mail can be filed to: {"id": "...", "identifier": "...", "title": "..."}.
	/// </summary>
	public class Project
	{
		public string Id { get; set; }
		public string Identifier { get; set; }
		public string Title { get; set; }

		public override string ToString() => $"{Identifier} {Title} ({Id})";
	}

	/// <summary>
	/// Answer of the api/v2/user/projects/ lists: {"items": [project, ...]}.
	/// </summary>
	public class Projects
	{
		public List<Project> Items { get; set; }
	}
}

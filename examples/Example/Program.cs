/*
 * Runs three demonstrations in turn: it builds the host configuration and hands it to ConfigHelper
 * before reading a greeting and a connection string, turns a flat department list into a tree and
 * prints it indented, and, given a template path and an output path, fills a Word template from a
 * DepartmentReport and writes the document bytes. The Word step runs only when both arguments are
 * present.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using VelraTro.Common;
using VelraTro.Common.Office;

// Configuration as a service builds it: configs/ beside the program, application files over root files.
var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
builder.WebHost.ConfigureWebApiConfiguration();
// The reads below go through this static property; left unset, they would print their fallbacks.
ConfigHelper.Configuration = builder.Configuration;
Console.WriteLine($"Greeting: {ConfigHelper.GetConfigString("Greeting", "(not set)")}");
Console.WriteLine($"Orders: {ConfigHelper.GetConnectionString("Orders")}");

// A tree from a flat list.
var departments = new List<Department>
{
    new() { Id = 1, ParentId = 0, Name = "Company" },
    new() { Id = 2, ParentId = 1, Name = "Sales" },
    new() { Id = 3, ParentId = 1, Name = "Engineering" },
    new() { Id = 4, ParentId = 3, Name = "Platform" },
};
Print(departments.ToTree(x => x.Children, x => x.ParentId, 0), 0);

// A Word template filled from a model: example template.docx out.docx
if (args.Length >= 2)
{
    using var export = new DepartmentExport(args[0]);
    await export.WriteAsync(new DepartmentReport
    {
        Title = "Departments",
        Printed = DateTime.Now,
        Count = departments.Count,
        Logo = Path.Combine(AppContext.BaseDirectory, "logo.png"),
    });
    File.WriteAllBytes(args[1], export.ToArray());
    Console.WriteLine($"Written: {args[1]}");
}

static void Print(IEnumerable<Department> nodes, int depth)
{
    foreach (var node in nodes)
    {
        Console.WriteLine($"{new string(' ', depth * 2)}{node.Name}");
        // A null Children is read as empty, which ends the recursion at leaves; each level adds
        // two spaces of indent.
        Print(node.Children ?? [], depth + 1);
    }
}

class Department
{
    public int Id { get; set; }
    public int ParentId { get; set; }
    public string Name { get; set; }
    public IEnumerable<Department> Children { get; set; }
}

class DepartmentReport
{
    public string Title { get; set; }
    public DateTime Printed { get; set; }
    public int Count { get; set; }
    /// <summary>
    /// WordExport puts the picture at this path where the Logo placeholder stands.
    /// </summary>
    [ImageUrl]
    public string Logo { get; set; }
}

class DepartmentExport(string templatePath) : WordExport<DepartmentReport>(templatePath)
{
    public override int PageImageColumns => 2;
}

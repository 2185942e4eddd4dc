using System;
using System.IO;
using Xunit;

namespace Fixtures.Shapes
{
	/// <summary>
	/// Gives the exporter a generic parameter, a nested class and a constructor taking an int; the
	/// expected records file the constructor under the type's short name and the parameter under
	/// the scope "&lt; &gt;".
	/// </summary>
	public class Box<T>
	{
		public T Value;

		public class Lid
		{
		}

		public Box(int size)
		{
		}
	}

	public class Shelf
	{
		public int Count { get; set; }

		/// <summary>
		/// The expected records file this indexer under the scope "this[]" and name it Item.
		/// </summary>
		public string this[int index]
		{
			get { return ""; }
		}

		public event EventHandler Changed;

		/// <summary>
		/// Private on purpose: the expected record for it carries the type "4003" rather than the
		/// "03" of the public constructor.
		/// </summary>
		private void Tidy()
		{
			Changed(this, EventArgs.Empty);
		}
	}

	/// <summary>
	/// The expected scope drops the Attribute suffix, giving ":Fixtures:Shapes:Tag".
	/// </summary>
	public class TagAttribute : Attribute
	{
	}

	public interface IShape
	{
	}

	/// <summary>
	/// The enum is expected to export as a struct with type "1c", unlike Point's "2".
	/// </summary>
	public enum Color
	{
		Red
	}

	public struct Point
	{
		public int X;
	}
}

namespace VANetObj.Tests
{
	public class AssemblyDbExporterTests : IDisposable
	{
		/// <summary>
		/// Separates the fields of each exported record line.
		/// </summary>
		const string Sep = "\u0001";
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets its own empty directory.
		/// </summary>
		readonly string mDir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

		public AssemblyDbExporterTests()
		{
			Directory.CreateDirectory(mDir);
		}

		public void Dispose()
		{
			// Recursive delete removes out.db and the copied a.dl along with the directory.
			Directory.Delete(mDir, true);
		}

		/// <summary>
		/// Builds one whole line: scope, definition and type, followed by three empty fields.
		/// Assert.Contains on the string array needs an exact match.
		/// </summary>
		static string Record(string scope, string def, string type)
		{
			return scope + Sep + def + Sep + type + Sep + Sep + Sep;
		}

		/// <summary>
		/// Every call writes to the same out.db, so each result is read into memory before the next
		/// export runs.
		/// </summary>
		string[] Export(string asmPath, Action<string[]> main)
		{
			string output = Path.Combine(mDir, "out.db");
			main(new string[] { asmPath, output });
			return File.ReadAllLines(output);
		}

		[Fact]
		public void ExportByPathWritesTypesAndMembers()
		{
			// Exports the test assembly itself, so the fixture types above must appear.
			string asmPath = typeof(Fixtures.Shapes.Shelf).Assembly.Location;
			string[] lines = Export(asmPath, AssemblyDbExporter.Main);
			string[] secondLines = Export(asmPath, AssemblyExporter.Main);

			string[] expected =
			{
				Record(":VAIMPORT_PATH:" + asmPath.ToLower().Replace(':', '|'), "class ", "1"),
				Record(":VAIMPORT_NAME:VANetObj.Tests", "class ", "1"),
				Record(":Fixtures:Shapes", "namespace Fixtures.Shapes", "23"),
				Record(":Fixtures", "namespace Fixtures", "23"),
				Record(":Fixtures:Shapes:Box", "class Fixtures.Shapes.Box : System.Object", "1"),
				Record(":Fixtures:Shapes:Box:< >", "<T>", "38"),
				Record(":Fixtures:Shapes:Box:Box", "Void Box(Int32)", "03"),
				Record(":Fixtures:Shapes:Box:Value", "T Value : T Value", "1a"),
				Record(":Fixtures:Shapes:Box:Lid", "class Fixtures.Shapes.Box+Lid : System.Object", "1"),
				Record(":Fixtures:Shapes:Shelf:Count", "Int32 Count", "24"),
				Record(":Fixtures:Shapes:Shelf:this[]", "System.String Item [Int32]", "24"),
				Record(":Fixtures:Shapes:Shelf:Changed", "System.EventHandler Changed : System.EventHandler Changed", "1e"),
				Record(":Fixtures:Shapes:Shelf:Tidy", "Void Tidy()", "4003"),
				Record(":Fixtures:Shapes:Tag", "class Fixtures.Shapes.TagAttribute", "1"),
				Record(":Fixtures:Shapes:IShape", "interface Fixtures.Shapes.IShape :  System.object", "1f"),
				Record(":Fixtures:Shapes:Color", "struct Fixtures.Shapes.Color", "1c"),
				Record(":Fixtures:Shapes:Point", "struct Fixtures.Shapes.Point", "2"),
			};
			foreach (string record in expected)
			{
				Assert.Contains(record, lines);
				// AssemblyExporter writes the same records, but no generic parameter records.
				if (!record.StartsWith(":Fixtures:Shapes:Box:< >"))
				{
					Assert.Contains(record, secondLines);
				}
			}
		}

		[Fact]
		public void ExportByNameMscorlib()
		{
			string[] lines = Export("mscorlib", AssemblyDbExporter.Main);

			Assert.Contains(Record(":VAIMPORT_NAME:mscorlib", "class ", "1"), lines);
			Assert.Contains(Record(":System:Object", "class System.Object : ", "1"), lines);
		}

		[Fact]
		public void BadInputWritesNothing()
		{
			string output = Path.Combine(mDir, "out.db");
			string asmPath = typeof(Fixtures.Shapes.Shelf).Assembly.Location;

			// Only one argument is given, so there is no output path.
			AssemblyDbExporter.Main(new string[] { asmPath });
			// "a.dl" is a loadable copy of the assembly, but its path is under five characters.
			File.Copy(asmPath, Path.Combine(mDir, "a.dl"));
			string oldDir = Environment.CurrentDirectory;
			// Lets the relative path "a.dl" resolve inside the temp directory.
			Environment.CurrentDirectory = mDir;
			AssemblyDbExporter.Main(new string[] { "a.dl", output });
			Environment.CurrentDirectory = oldDir;
			AssemblyDbExporter.Main(new string[] { Path.Combine(mDir, "missing.dll"), output });
			Assert.False(File.Exists(output));

			// The "missing" directory is never created, so the output cannot be written there.
			string unreachable = Path.Combine(mDir, "missing", "out.db");
			AssemblyDbExporter.Main(new string[] { asmPath, unreachable });
			Assert.False(File.Exists(unreachable));
		}
	}
}

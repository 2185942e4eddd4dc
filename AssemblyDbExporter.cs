/*
 * Loads an assembly named on the command line, or the already-loaded mscorlib, and writes a flat
 * text database of its types, namespaces and declared members to an ASCII file. Main checks the
 * arguments. EnumeratePath then loads the assembly, opens the writer and hands off to
 * EnumerateAssembly, which writes import-path and name records and then walks the exported types
 * through the recursive EnumerateTypes. Every record is one DBOut line. The mTypes and
 * mNamespaceNames lists persist across the recursion, so a type or namespace seen again is
 * skipped. The writer must exist before any DBOut call.
 */
using System;
using System.Text;
using System.Threading;
using System.Collections;
using System.Reflection;
using System.IO;
using System.Text.RegularExpressions;

namespace VANetObj
{
	class AssemblyDbExporter
	{
		public static void Main(string[] args)
		{
			// Missing arguments end the run silently with no output file; a path under five
			// characters is also rejected, while the literal "mscorlib" (eight characters) passes.
			if (args.Length < 2)
			{
				return;
			}
			string path = args[0];
			if (path.Length < 5)
			{
				return;
			}
			string outputFileName = args[1];

			AssemblyDbExporter exporter = new AssemblyDbExporter();
			exporter.EnumeratePath(path, outputFileName);
		}

		/// <summary>
		/// Holds every Type already written, so a type reached both as an exported type and as an
		/// interface or nested type is emitted once.
		/// </summary>
		ArrayList mTypes = new ArrayList();
		ArrayList mNamespaceNames = new ArrayList();
		ArrayList mNamespaceTypes = new ArrayList();

		private StreamWriter mOutputFile;
		string mDbScopeSep = ":";
		/// <summary>
		/// Separates the fields of a record, while mDbScopeSep joins the segments inside the scope
		/// key.
		/// </summary>
		string mDbFieldSep = "\x01";

		private void EnumeratePath(string asmPath, string outputFileName)
		{
			// Every failure (load, file creation, enumeration) is swallowed; the inner try lets
			// CloseOutputFile still flush a partial file when enumeration throws midway.
			try
			{
				Assembly asm;
				// The name "mscorlib" is resolved from the current AppDomain rather than from
				// disk.
				if (asmPath == "mscorlib")
				{
					asm = LoadMscorlib();
				}
				else
				{
					asm = LoadAssembly(asmPath);
				}
				if (asm != null)
				{
					CreateOutputFile(outputFileName);
					if (mOutputFile == null)
					{
						throw new Exception("Failed to create output file");
					}
					try
					{
						EnumerateAssembly(asm, asmPath);
					}
					catch (Exception)
					{
					}
					CloseOutputFile();
				}
			}
			catch (Exception)
			{
			}
		}

		private Assembly LoadAssembly(string path)
		{
			try
			{
				// Any load exception yields null, and EnumeratePath then creates no output file at
				// all.
				Assembly asm = Assembly.LoadFrom(path);
				if (asm != null)
				{
					return asm;
				}
			}
			catch (Exception)
			{
			}
			return null;
		}

		private Assembly LoadMscorlib()
		{
			Assembly[] asms = AppDomain.CurrentDomain.GetAssemblies();
			foreach (Assembly asm in asms)
			{
				if (asm.GetName().Name == "mscorlib")
				{
					return asm;
				}
			}
			return null;
		}

		private string EncodePath(string path)
		{
			// Colons become '|' so a path like "C:\lib\a.dll" becomes "c|\lib\a.dll" and adds no
			// extra segment to the ':'-separated key.
			string s = path;
			s = s.Replace(':', '|');
			s = s.ToLower();
			return s;
		}

		private void DBOut(string symscope, string def, string typeStr)
		{
			// Writes six fields: key, definition, type code and three empty ones, e.g.
			// ":System:String", "class System.String : System.Object", "1", each joined by \x01.
			mOutputFile.WriteLine(symscope + mDbFieldSep + def + mDbFieldSep + typeStr + mDbFieldSep + mDbFieldSep + mDbFieldSep);
		}

		// Program database description
		// Key: symbol scope
		//    def			definition of symbol
		//    type			type of symbol


		private void EnumerateAssembly(Assembly asm, string requestedAsmPath)
		{
			string asmPath = asm.Location;
			// out any VAIMPORT_PATH value
			if (!requestedAsmPath.Equals(""))
			{
				string key = ":VAIMPORT_PATH:" + EncodePath(requestedAsmPath);
				DBOut(key, "class ", "1");
			}
			// When the loaded Location differs from the requested path ignoring case, for example
			// because a relative path was given, the resolved location gets its own record too.
			if (requestedAsmPath.ToLower() != asmPath.ToLower())
			{
				string key = ":VAIMPORT_PATH:" + EncodePath(asmPath);
				DBOut(key, "class ", "1");
			}
			// out the VAIMPORT_NAME value
			string dbname = ":VAIMPORT_NAME:" + asm.GetName().Name;
			DBOut(dbname, "class ", "1");

			Type[] types = asm.GetExportedTypes();
			EnumerateTypes(types, 0);
		}

		private void CreateOutputFile(string outputFileName)
		{
			// overwrite the existing file
			for (int i = 0; i < 3; i++)
			{
				try
				{
					mOutputFile = new StreamWriter(outputFileName, false, Encoding.ASCII);
				}
				catch (Exception)
				{
					Thread.Sleep(250);
					continue;
				}
				break;
			}
		}

		private void CloseOutputFile()
		{
			if (mOutputFile == null)
			{
				return;
			}
			mOutputFile.Flush();
			mOutputFile.Close();
			// Clearing the field makes a second call a no-op.
			mOutputFile = null;
		}

		private void AddNamespaceType(System.Type nsType)
		{
			// is there a namespace defined in the assembly with this name?
			string ns = nsType.Namespace;
			if (mNamespaceNames.Contains(ns))
			{
				return;
			}
			// Records only the first type seen for each namespace; AddNamespaceName then writes
			// that namespace and its parents.
			mNamespaceTypes.Add(nsType);
			AddNamespaceName(ns);
		}

		private void AddNamespaceName(string ns)
		{
			if (mNamespaceNames.Contains(ns))
			{
				return;
			}
			mNamespaceNames.Add(ns);

			// "System.Collections.Generic" writes ":System:Collections:Generic", then recurses on
			// "System.Collections" and "System", stopping at a name already listed or when no dot
			// remains.
			string nsPath = ns.Replace('.', ':');
			DBOut(mDbScopeSep + nsPath, "namespace " + ns, "23");

			int term = ns.LastIndexOf('.');
			if (term > 0)
			{
				AddNamespaceName(ns.Substring(0, term));
			}
		}

		private void EnumerateTypes(System.Type[] pTypes, int deep)
		{
			// Only skips repeated AddNamespaceType calls for neighbouring types in this array;
			// repeats across calls are caught by mNamespaceNames.
			string currentNamespace = "";
			foreach (Type t in pTypes)
			{
				string nsn = t.FullName;
				if (nsn != null && nsn.Length > 0)
				{
					// prune stuff from the type string that messes up the scope path
					int pos = nsn.IndexOf('`');
					// Generic names carry a backtick and arity (e.g. "List`1+Enumerator"); cutting
					// each arity and any type arguments leaves "List+Enumerator", so the scope path
					// holds no backtick.
					if (-1 != pos)
					{
						nsn = Regex.Replace(nsn, "`[0-9]+|\\[.*", "");
					}

					if (mTypes.Contains(t))
					{
						continue;
					}
					mTypes.Add(t);

					// A nested type "System.Collections.Generic.List+Enumerator" gives the key
					// ":System:Collections:Generic:List:Enumerator".
					string dbKey = mDbScopeSep + nsn.Replace('.', ':').Replace('+',':');

					// do we have a generic with type parameters to enumerate?
					if (t.IsGenericTypeDefinition || t.IsGenericType)
					{
						string typeparms = "";
						Type[] generic_parms = t.GetGenericArguments();
						foreach (Type genericParameter in generic_parms)
						{
							if (typeparms.Length > 0)
							{
								typeparms = typeparms + ", ";
							}
							typeparms = typeparms + genericParameter.Name;
						}
						// Writes the generic arguments under key plus ":< >", e.g. "<TKey,
						// TValue>", with code "38".
						DBOut(dbKey + mDbScopeSep + "< >", "<" + typeparms + ">", "38");
					}

					if (t.Namespace != null && t.Namespace != currentNamespace)
					{
						currentNamespace = t.Namespace;
						AddNamespaceType(t);
					}
					// Type codes: class "1", interface "1f", enum "1c", remaining types passing
					// IsAnsiClass "2", and anything else "object" with "1".
					if (t.IsClass)
					{
						if (t.BaseType != null)
						{
							DBOut(dbKey, "class " + nsn + " : " + t.BaseType.FullName, "1");
						}
						else
						{
							DBOut(dbKey, "class " + nsn + " : ", "1");
						}

						if (dbKey.EndsWith("Attribute"))
						{
							// Strips the nine characters of "Attribute", so
							// ":System:ObsoleteAttribute" is also written as ":System:Obsolete".
							string attrKey = dbKey.Substring(0, dbKey.Length - 9);
							DBOut(attrKey, "class " + nsn, "1");
						}
					}
					else if (t.IsInterface)
					{
						string intfs = "";
						Type[] superIntfs = t.GetInterfaces();
						foreach (Type intf in superIntfs)
						{
							intfs = intfs + " " + intf;
						}
						// Base interfaces are joined by spaces and " System.object" is always
						// appended, e.g. "interface X :  System.Collections.IEnumerable
						// System.object".
						intfs = intfs + " System.object";
						DBOut(dbKey, "interface " + nsn + " : " + intfs, "1f");
					}
					else if (t.IsEnum)
					{
						DBOut(dbKey, "struct " + nsn, "1c");
					}
					else if (t.IsAnsiClass)
					{
						DBOut(dbKey, "struct " + nsn, "2");
					}
					else
					{
						DBOut(dbKey, "object " + nsn, "1");
					}
					
					// do we have interfaces to enumerate?
					Type[] interfaces = t.GetInterfaces();
					if (interfaces != null && interfaces.Length > 0)
					{
						EnumerateTypes(interfaces, deep + 1);
					}
					
					// do we have classes contained within, i.e. nested classes, etc.
					Type[] subtypes = t.GetNestedTypes();
					if (subtypes != null && subtypes.Length > 0)
					{
						EnumerateTypes(subtypes, deep + 1);
					}

					// Runs two passes: the public pass leaves the code bare, and the non-public
					// pass prefixes "40", so a private method gets "4003".
					for (int isPrivate = 0; isPrivate < 2; isPrivate++)
					{
						string miFlag = "";
						BindingFlags access = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public;
						if (isPrivate == 1)
						{
							miFlag = "40";
							access = BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
						}

						MemberInfo[] mi = t.FindMembers(
							MemberTypes.All,
							access,
							Type.FilterName,"*");
						foreach(MemberInfo m in mi)
						{

							string memberName = m.Name;
							// An explicit interface member like "System.IDisposable.Dispose" is
							// reduced to "Dispose".
							if (memberName.IndexOf(".") > -1)
							{
								// remove the . of .Get for operators
								memberName = memberName.Substring(memberName.LastIndexOf(".") + 1);
							}

							// Methods, constructors, properties and events are told apart by
							// their runtime reflection class name, so the strings must match the
							// class names of the runtime in use exactly.
							string mt = m.GetType().ToString();
							if (mt == "System.Reflection.RuntimeMethodInfo")
							{
								DBOut(dbKey + mDbScopeSep + memberName, m.ToString(), miFlag + "03");
							}
							else if (mt == "System.Reflection.RuntimeConstructorInfo")
							{
								if (m.Name == ".ctor")
								{
									// constructor needs name generated
									string[] terms = dbKey.Split(':');
									string typeName = terms[terms.Length - 1];
									string sig = m.ToString().Substring(10);	
									DBOut(dbKey + mDbScopeSep + typeName, "Void " + typeName + sig, miFlag + "03");
								}
								else
								{
									DBOut(dbKey + mDbScopeSep + memberName, m.ToString(), miFlag + "03");
								}
							}
							else if (mt == "System.Reflection.RuntimePropertyInfo")
							{
								// An indexer shows up as a property named Item whose ToString
								// carries a bracketed parameter list, and it is keyed "this[]"
								// instead of "Item".
								if (m.Name == "Item" && m.ToString().IndexOf('[') != -1)
								{
									DBOut(dbKey + mDbScopeSep + "this[]", m.ToString(), miFlag + "24");
								}
								else
								{
									DBOut(dbKey + mDbScopeSep + memberName, m.ToString(), miFlag + "24");
								}
							}
							else if (mt == "System.Reflection.RuntimeEventInfo")
							{
								DBOut(dbKey + mDbScopeSep + memberName, m.ToString() + " : " + m.ToString(), miFlag + "1e");
							}
							else if (m.Name == ".ctor")
							{
								DBOut(dbKey + mDbScopeSep + m.Name, m.ToString(), miFlag + "03");
							}
							else if (m is FieldInfo)
							{
								DBOut(dbKey + mDbScopeSep + memberName, m.ToString() + " : " + m.ToString(), miFlag + "1a");
							}
							else if (m is Type)
							{
								DBOut(dbKey + mDbScopeSep + memberName, m.ToString() + " : " + m.ToString(), miFlag + "1a");
							}
							else
							{
								DBOut(dbKey + mDbScopeSep + memberName, m.ToString() + " : " + m.ToString(), miFlag + "04");
							}
						}
					}
				}
			}
		}
	}
}

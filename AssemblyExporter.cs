/*
 * Loads one assembly and writes a text symbol file describing its namespaces, types and members,
 * one record per line. If the first argument is exactly "mscorlib", the copy already loaded in the
 * process is used; any other first argument is loaded from that path. EnumeratePath loads the
 * assembly, opens the output and hands off to EnumerateAssembly, which writes path and name
 * records and then walks the exported types recursively through their interfaces, nested types and
 * declared members. Every record goes through DBOut, so mOutputFile must be open first, and mTypes
 * and mNamespaceNames keep a type or namespace from being written twice during the walk.
 * Exceptions are caught at several levels, so a failure leaves a missing or partial file rather
 * than an error.
 */
using System;
using System.Reflection;
using System.Collections;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;

namespace VANetObj
{
	/// <summary>
	/// Writes the namespaces, types and members of an assembly to a symbol file.
	/// </summary>
	class AssemblyExporter
	{
		public static void Main(string[] args) 
		{
			// With fewer than two arguments the program exits without creating a file.
			if (args.Length < 2) 
				return;
			string asmPath = args[0];
			// A path under five characters is rejected; "mscorlib" has eight, so it still passes.
			if (asmPath.Length < 5) 
				return;
			string outputFileName = args[1];

			AssemblyExporter exporter = new AssemblyExporter();
			exporter.EnumeratePath(asmPath, outputFileName);		
		}

        /// <summary>
        /// Stays null while no file is open, and CloseOutputFile sets it back to null.
        /// </summary>
        private StreamWriter mOutputFile = null;
        /// <summary>
        /// Type objects already written, used so each is processed once across all recursion
        /// levels.
        /// </summary>
        ArrayList mTypes = new ArrayList();
        ArrayList mNamespaceNames = new ArrayList();
        ArrayList mNamespaceTypes = new ArrayList();

        /// <summary>
        /// The scope separator joins namespace, type and member parts, while the field separator
        /// divides the columns of a record.
        /// </summary>
        string mDbScopeSep = ":";
        string mDbFieldSep = "\x01";


		private void EnumeratePath(string asmPath, string outputFileName)
		{
			try
			{
				Assembly tAssembly;
				if (asmPath == "mscorlib") 
				{
					tAssembly = LoadMscorlib();
				} 
				else 
				{
					tAssembly = LoadAssembly(asmPath);
				}
						
				if (tAssembly != null) 
				{
					CreateOutputFile(outputFileName);
					if (mOutputFile == null) 
					{
						// This throw is caught by the outer catch, so no records are written when
						// all three open attempts fail.
						throw new Exception("Failed to create output file");
					}
					try
					{
						// Enumeration errors are swallowed here so the file is still flushed and
						// closed with whatever was written so far.
						EnumerateAssembly(tAssembly, asmPath);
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
				// Load failures such as a missing file or a bad image surface as exceptions and
				// become a null return.
				Assembly tAssembly = Assembly.LoadFrom(path);
				if (tAssembly != null) 
				{
					return tAssembly;
				}
			}
			catch (Exception)
			{
			}
			return null;
		}

		private Assembly LoadMscorlib()
		{
			// Search among the currently loaded Assemblies
			Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
			foreach (Assembly tAssembly in assemblies) 
			{
				// Matches on the simple assembly name and returns null when no loaded assembly has
				// that name.
				if (tAssembly.GetName().Name == "mscorlib")
					return tAssembly;
			}
			return null;
		}

		private string EncodePath(string path) 
		{
			string retStr = path;
			// A drive colon would otherwise read as a scope separator, so "C:\Lib\A.dll" becomes
			// "c|\lib\a.dll" after this and the lowercasing below, which also makes differently
			// cased paths give the same scope.
			retStr = retStr.Replace(':', '|');
			retStr = retStr.ToLower();
			return retStr;
		}

        private void DBOut(string symscope, string def, string typeStr)
        {
            // Each record has six columns: scope, definition, kind code and three empty ones, so
            // every line ends with three separators in a row.
            mOutputFile.WriteLine(symscope + mDbFieldSep + def + mDbFieldSep + typeStr +
                mDbFieldSep + mDbFieldSep + mDbFieldSep);
        }



        private void EnumerateAssembly(Assembly asm, string requestedAsmPath)
        {
            string actualLocation = asm.Location;
            string dbScope = "";
            // Records the path as requested, and the next check also records the resolved location
            // when it differs ignoring case. For "mscorlib" both are written, because the name
            // never equals a file location.
            if (requestedAsmPath != "")
            {
                dbScope = ":VAIMPORT_PATH:" + this.EncodePath(requestedAsmPath);
                this.DBOut(dbScope, "class ", "1");
            }
            if (requestedAsmPath.ToLower() != actualLocation.ToLower())
            {
                dbScope = ":VAIMPORT_PATH:" + this.EncodePath(actualLocation);
                this.DBOut(dbScope, "class ", "1");
            }

            string dbname = ":VAIMPORT_NAME:" + asm.GetName().Name;
            this.DBOut(dbname, "class ", "1");

            // Only public top-level types start the walk, but their interfaces are followed too,
            // so types from other assemblies can also appear in the output.
            Type[] types = asm.GetExportedTypes();
            this.EnumerateTypes(types, 0);
        }

        private void CreateOutputFile(string outputFileName)
        {
            // Up to three attempts 250 ms apart; the file is overwritten, and with ASCII encoding
            // any non-ASCII character in a name is written as '?'.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    mOutputFile = new StreamWriter(outputFileName, false, System.Text.Encoding.ASCII);
                    break;
                }
                catch (Exception)
                {
                    System.Threading.Thread.Sleep(250);
                }
            }
        }

        private void CloseOutputFile()
        {
            if (mOutputFile == null) 
				return;
            
			mOutputFile.Flush();
            mOutputFile.Close();
            mOutputFile = null;
        }

        private void AddNamespaceType(Type nsType)
        {
            string ns = nsType.Namespace;
            // Only the first type seen in each namespace is kept.
            if (mNamespaceNames.Contains(ns))
                return;
            mNamespaceTypes.Add(nsType);
            AddNamespaceName(ns);
        }

        private void AddNamespaceName(string ns)
        {
            if (mNamespaceNames.Contains(ns))
                return;

            mNamespaceNames.Add(ns);

            // Writes the namespace and then its parents, so "System.Collections.Generic" gives
            // ":System:Collections:Generic", ":System:Collections" and ":System", stopping early
            // at any name already recorded.
            string nsPath = ns.Replace('.', ':');
            this.DBOut(mDbScopeSep + nsPath, "namespace " + ns, "23");
            int term = ns.LastIndexOf('.');
            // A name that starts with a dot stops the recursion, because term is 0 there.
            if (term > 0)
            {
                AddNamespaceName(ns.Substring(0, term));
            }
        }

		/// <summary>
		/// Recursive function to process the types from an assembly... finds types, 
		/// their interfaces, nested types, and then class members, and writes information
		/// about them to the output file.
		/// </summary>
		/// <param name="pTypes">array of types to process</param>
		/// <param name="deep">level of recursion currently at.</param>
		private void EnumerateTypes(Type[] pTypes, int deep)
		{
			// lastNs only skips repeat calls for neighbouring types in this array;
			// AddNamespaceType does the real deduplication.
			string lastNs = "";

            foreach (Type type in pTypes)
            {
                string typeName = type.FullName;
                // Types whose FullName is null, such as generic type parameters, are skipped.
                if (typeName == null || typeName.Length == 0) continue;

                int pos = typeName.IndexOf('`');
                if (-1 != pos)
                {
                    // Cuts the arity suffix and everything from the first '[', so
                    // "System.Collections.Generic.Dictionary`2[[System.String, ...]]" becomes
                    // "System.Collections.Generic.Dictionary".
                    typeName = Regex.Replace(typeName, "`[0-9]+|\\[.*", "");
                }

                // Deduplication is by Type object, so two constructed forms of one generic type,
                // such as IList<int> and IList<string>, are both written under the same scope.
                if (mTypes.Contains(type))
                {
                    continue;
                }

                mTypes.Add(type);

                // The generic arity suffix was cut above and nested-type '+' becomes a scope
                // separator, e.g. "System.Collections.Generic.List`1+Enumerator" gives
                // ":System:Collections:Generic:List:Enumerator".
                string symScope = mDbScopeSep + typeName.Replace('.', ':').Replace('+', ':');

                if (type.Namespace != null && type.Namespace != lastNs)
                {
                    lastNs = type.Namespace;
                    AddNamespaceType(type);
                }

                if (type.IsClass)
                {
                    if (type.BaseType != null)
                    {
                        this.DBOut(symScope, "class " + typeName + " : " + type.BaseType.FullName, "1");
                    }
					else 
					{
						this.DBOut(symScope, "class " + typeName + " : ", "1");
					}
                    // An attribute class is also recorded without its nine-character "Attribute"
                    // suffix, matching the short form C# accepts in attribute usage:
                    // ":System:ObsoleteAttribute" is also written as ":System:Obsolete".
                    if (symScope.EndsWith("Attribute"))
                    {
                        string attrStr = symScope.Substring(0, symScope.Length - 9);
                        this.DBOut(attrStr, "class " + typeName, "1");
                    }
                }
                else if (type.IsInterface)
                {						
                    string itfStr = "";
                    Type[] reqdInterfaces = type.GetInterfaces();
                    foreach (Type itf in reqdInterfaces)
                    {
                        itfStr += " " + itf;
                    }
                    // Every interface record ends with " System.object" after its inherited
                    // interfaces, even when it has none.
                    itfStr += " System.object";
                    this.DBOut(symScope, "interface " + typeName + " : " + itfStr, "1f");
                }
                else if (type.IsEnum)
                {
                    this.DBOut(symScope, "struct " + typeName, "1c");
                }
                else if (type.IsAnsiClass)
                {
                    // Value types that are neither enums nor classes reach this branch when they
                    // carry the ANSI string format, the default for C# types; anything else falls
                    // to the "object" record below.
                    this.DBOut(symScope, "struct " + typeName, "2");
                }
                else
                {
                    this.DBOut(symScope, "object " + typeName, "1");
                }

                // Get the interfaces for this type.
                Type[] interfaces = type.GetInterfaces();
                // Interfaces and nested types are written before the members of the current type,
                // because the recursion happens first.
                if (interfaces != null && interfaces.Length > 0)
                {
                    // And recursively process them.
                    this.EnumerateTypes(interfaces, deep + 1);
                }
                // Get the nested types for this type.
                Type[] nestedTypes = type.GetNestedTypes();
                if (nestedTypes != null && nestedTypes.Length > 0)
                {
                    // And recursively process them.
                    this.EnumerateTypes(nestedTypes, deep + 1);
                }
                // Get the members declared by this type: first the public ones, then the non-public ones.
                for (int loop = 0; loop < 2; loop++)
                {
                    string attribStr = "";
                    BindingFlags flags = BindingFlags.DeclaredOnly 
						| BindingFlags.Instance | BindingFlags.Public | BindingFlags.Static;
                    // The second pass adds the "40" prefix to the kind code of every non-public
                    // member, so a public method has kind "03" and a private one "4003".
                    if (loop == 1)
                    {
                        attribStr = "40";
                        flags = BindingFlags.DeclaredOnly | BindingFlags.Static |
                          BindingFlags.Instance | BindingFlags.NonPublic;
                    }

					// Type.FilterName with "*" matches every name, so this returns all declared
					// members of the listed kinds for the current flags.
					MemberInfo[] members = type.FindMembers(MemberTypes.Constructor |
						MemberTypes.Event |
						MemberTypes.Field |
						MemberTypes.Method |
						MemberTypes.Property |
						MemberTypes.NestedType |
						MemberTypes.TypeInfo,
						flags, Type.FilterName, "*");

                    foreach (MemberInfo member in members)
                    {
                        // Extract out the member name.
                        string memberName = member.Name;
						if (memberName.IndexOf(".") >= 0)

                        {
                            // An explicit interface implementation such as
                            // "System.IDisposable.Dispose" keeps only "Dispose"; ".ctor" becomes
                            // "ctor" here, which is why the constructor branches test member.Name
                            // instead.
                            memberName = memberName.Substring(memberName.LastIndexOf(".") + 1);
                        }
                        // Check the type of member and process accordingly.
                        string memberType = member.GetType().ToString();
                        // Methods, constructors, properties and events are dispatched on the name
                        // of their runtime reflection class rather than on MemberType.
                        if (memberType == "System.Reflection.RuntimeMethodInfo")
                        {
                            DBOut(symScope + mDbScopeSep + memberName, member.ToString(), attribStr + "03");
                        }
                        else if (memberType == "System.Reflection.RuntimeConstructorInfo")
						{
							if (member.Name == ".ctor") 
							{
								string[] parts = symScope.Split(':');
								string lastPart = parts[parts.Length-1];
								// A constructor prints as "Void .ctor(Int32)"; dropping its first
								// ten characters leaves "(Int32)". For List this gives scope
								// ":System:Collections:Generic:List:List" and definition "Void
								// List(Int32)".
								string parms = member.ToString().Substring(10);
								DBOut(symScope + mDbScopeSep + lastPart, "Void " + lastPart + parms, attribStr + "03");
							} 
							else 
							{
								// A static constructor ".cctor" lands here under the scope part
								// "cctor".
								DBOut(symScope + mDbScopeSep + memberName, member.ToString(), attribStr + "03");
							}
						}
                        else if (memberType == "System.Reflection.RuntimePropertyInfo")
                        {
                            // An indexer prints with its parameters in brackets, such as "Int32
                            // Item [Int32]", and is recorded under "this[]".
                            if (member.Name == "Item" && member.ToString().IndexOf('[') != -1)
                            {
                                DBOut(symScope + mDbScopeSep + "this[]", member.ToString(), attribStr + "24");
                            }
                            else
                            {
                                DBOut(symScope + mDbScopeSep + memberName, member.ToString(), attribStr + "24");
                            }
                        }
                        else if (memberType == "System.Reflection.RuntimeEventInfo")
                        {
                            DBOut(symScope + mDbScopeSep + memberName, member.ToString() + " : " + member.ToString(), attribStr + "1e");
                        }
                        else if (member.Name == ".ctor")
                        {
                            DBOut(symScope + mDbScopeSep + member.Name, member.ToString(), attribStr + "03");
                        }
                        else if (member is FieldInfo)
                        {
                            // A field is written as its printed form twice around " : ", such as
                            // "Int32 count : Int32 count".
                            DBOut(symScope + mDbScopeSep + memberName, member.ToString() + " : " + member.ToString(), attribStr + "1a");
                        }
                        else if (member is Type)
                        {
                            // Nested types returned here are written a second time as member
                            // records with kind "1a", in addition to the full records the
                            // recursion above produced.
                            DBOut(symScope + mDbScopeSep + memberName, member.ToString() + " : " + member.ToString(), attribStr + "1a");
                        }
                        else
                        {
                            DBOut(symScope + mDbScopeSep + memberName, member.ToString() + " : " + member.ToString(), attribStr + "04");
                        }
                    }
                }
            }
		}
	

	}
}

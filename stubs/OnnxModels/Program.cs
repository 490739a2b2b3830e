// Writes the stand-in face models (see OnnxModels.cs) into the folder given, by default the app's Models/.
GlanceSwitch.Stubs.OnnxModels.WritePlaceholders(args.Length > 0 ? args[0] : "GlanceSwitch/Models");

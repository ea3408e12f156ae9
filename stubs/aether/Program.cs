Console.WriteLine("features:");

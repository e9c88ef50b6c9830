/*
 * Walks a Container named "shop" through adding and getting objects by type and by name, get
 * callbacks that supply objects a lookup lacks, cloning, removing and replacing through a clone,
 * and disposing, printing each result. The steps depend on their order: step 5 removes the Version
 * added in step 1, step 6 replaces the owner added in step 2, and the disposer in step 7 reads the
 * owner after that replace.
 */
using System;

namespace torneTec.EIF.Example
{
    class Program
    {
        static void Main()
        {
            var container = new Container("shop", "objects of a small shop");

            // 1. By type: a string is also found as an IComparable.
            container.Add("open 9-17").Add(typeof(Version), new Version(1, 2));
            Console.WriteLine("Get<string>: " + container.Get<string>());
            Console.WriteLine("Get<IComparable>: " + container.Get<IComparable>());
            // Printed as a null check because a missing object comes back as null.
            Console.WriteLine("Get<Uri>, never added: " + (container.Get<Uri>() == null ? "nothing" : "something"));

            // 2. By name.
            container.Add("owner", "Ada").Add("clerk", typeof(string), "Bob");
            Console.WriteLine("Get<string>(\"owner\"): " + container.Get<string>("owner"));
            Console.WriteLine("Get<string>(\"nobody\"): " + (container.Get<string>("nobody") ?? "nothing"));

            // 3. Callbacks supply what is missing.
            container.RegisterObjectGetCallback((type, handle) =>
            {
                if (type == typeof(Uri))
                    handle.Add(new Uri("http://localhost/"));
            });
            // Adds a string under the requested name and type, so the "guest" lookup below gets
            // "made for guest".
            container.RegisterObjectGetCallbacknamed((name, type, handle) => handle.Add(name, type, "made for " + name));
            Console.WriteLine("Get<Uri> with a callback: " + container.Get<Uri>());
            Console.WriteLine("Get<string>(\"guest\") with a callback: " + container.Get<string>("guest"));

            // 4. Clone: later adds stay local.
            var copy = container.Clone();
            copy.Add("copy only");
            // name is read as a field of the clone, which keeps the original's name.
            Console.WriteLine("Clone: " + copy.name + ", Get<string>: " + copy.Get<string>() + "; original still: " + container.Get<string>());

            // 5. Remove from the copy reaches the original.
            var version = container.Get<Version>();
            copy.Remove(version);
            Console.WriteLine("After Remove, original Get<Version>: " + (container.Get<Version>() == null ? "nothing" : "something"));

            // 6. Replace from the copy reaches the original.
            copy.Replace("Ada", "Eve");
            Console.WriteLine("After Replace, original Get<string>(\"owner\"): " + container.Get<string>("owner"));

            // 7. Dispose: disposers still see the objects.
            container.RegisterObjectDisposer(handle => Console.WriteLine("Disposer sees owner: " + handle.Get<string>("owner")));
            // The tests expect copies to be emptied as well when their original is disposed, so
            // the next lookup on the copy is expected to give nothing.
            container.Dispose();
            Console.WriteLine("After Dispose, copy Get<string>: " + (copy.Get<string>() ?? "nothing"));
        }
    }
}

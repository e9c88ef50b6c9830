/*
 * xUnit tests for Container that check lookup by type and by name, get callbacks, cloning, and how
 * Remove, Replace and Dispose spread along a chain of clones. Each test builds its own containers,
 * so no state is shared between tests. Base and Derived give a type that can be assigned to a base
 * class and to an interface. Token makes every instance equal, so Assert.Same and the Remove test
 * can only pass if the container tells objects apart by reference.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace torneTec.EIF.Tests
{
    public class ContainerTests
    {
        class Base
        {
        }

        /// <summary>
        /// Assignable to both Base and IDisposable, so a lookup for either can find it.
        /// </summary>
        class Derived : Base, IDisposable
        {
            public void Dispose()
            {
            }
        }

        // Equal to every other Token, so only a by-reference comparison tells two apart.
        class Token
        {
            public override bool Equals(object obj)
            {
                return obj is Token;
            }

            /// <summary>
            /// A constant hash keeps GetHashCode consistent with Equals, which treats all Tokens as
            /// equal.
            /// </summary>
            public override int GetHashCode()
            {
                return 0;
            }
        }

        [Fact]
        public void AddThenGetByType()
        {
            var container = new Container("c", "d");
            var token = new Token();
            var stored = new Base();
            container.Add(token).Add(typeof(Base), stored);
            // Assert.Same rather than Assert.Equal, since Equal would pass for any Token.
            Assert.Same(token, container.Get<Token>());
            Assert.Same(stored, container.Get<Base>());
        }

        [Fact]
        public void AddThenGetByName()
        {
            var container = new Container("c", "d");
            var first = new Token();
            var second = new Token();
            // Both names hold Tokens, so finding each one under its own name shows that names are
            // kept apart.
            container.Add("first", first).Add("second", typeof(Token), second);
            Assert.Same(first, container.Get<Token>("first"));
            Assert.Same(second, container.Get<Token>("second"));
        }

        [Fact]
        public void GetCallbacksSupplyMissingObjects()
        {
            var container = new Container("c", "d");
            var token = new Token();
            var calls = new List<string>();
            container.RegisterObjectGetCallback((type, handle) => handle.Add(type, token));
            // Once the first lookup has run, calls holding one "Token" shows that this callback
            // ran once for the missing type. It is checked before the named lookup.
            container.RegisterObjectGetCallback((type, handle) => calls.Add(type.Name));
            container.RegisterObjectGetCallbacknamed((name, type, handle) => handle.Add(name, type, token));
            Assert.Same(token, container.Get<Token>());
            Assert.Equal(new[] { "Token" }, calls);
            Assert.Same(token, container.Get<Token>("n"));
        }

        [Fact]
        public void CloneCopiesEntriesAndKeepsLaterAddsLocal()
        {
            var original = new Container("c", "d");
            var token = new Token();
            // The same token is stored by type and under "n", so the tests below can see whether
            // Remove, Replace and Dispose reach both kinds of entry.
            original.Add(token).Add("n", token);
            var copy = original.Clone();
            copy.Add(new Derived());
            original.Add("m", new Base());
            Assert.Equal("c", copy.name);
            Assert.Equal("d", copy.description);
            Assert.Same(token, copy.Get<Token>());
            Assert.Same(token, copy.Get<Token>("n"));
            // Adds made after cloning stay on their own side: the Derived added to the copy is not
            // in the original, and "m" added to the original is not in the copy.
            Assert.Null(original.Get<Derived>());
            Assert.Null(copy.Get<Base>("m"));
        }

        [Fact]
        public void RemoveFromCopyOfCopyReachesWholeChain()
        {
            var original = new Container("c", "d");
            var token = new Token();
            original.Add(token).Add("n", token);
            var copy = original.Clone();
            // The clone of the clone is discarded at once, yet both the original and the copy lose
            // the token by type and by name.
            copy.Clone().Remove(token);
            foreach (var container in new[] { original, copy })
            {
                Assert.Null(container.Get<Token>());
                Assert.Null(container.Get<Token>("n"));
            }
        }

        [Fact]
        public void ReplaceFromCopyReachesWholeChain()
        {
            var original = new Container("c", "d");
            var oldToken = new Token();
            var newToken = new Token();
            original.Add(oldToken).Add("n", oldToken);
            var copy = original.Clone();
            copy.Replace(oldToken, newToken);
            foreach (var container in new[] { original, copy })
            {
                Assert.Same(newToken, container.Get<Token>());
                Assert.Same(newToken, container.Get<Token>("n"));
            }
        }

        [Fact]
        public void DisposeRunsCopiesFirstThenDisposersThenClears()
        {
            var original = new Container("c", "d");
            var token = new Token();
            original.Add(token).Add("n", token);
            var copy = original.Clone();
            var seen = new List<object>();
            copy.RegisterObjectDisposer(handle => seen.Add("copy"));
            original.RegisterObjectDisposer(handle => seen.Add(handle.Get<Token>("n")));
            original.Dispose();
            // The copy's disposer ran before the original's, and the original's disposer could
            // still get the token by name, so the entries were cleared only after the disposers
            // ran.
            Assert.Equal(new object[] { "copy", token }, seen);
            Assert.Null(original.Get<Token>());
            Assert.Null(copy.Get<Token>());
        }

        [Fact]
        public void LookupPrefersExactTypeThenAssignableAndOverwritesAType()
        {
            var container = new Container("c", "d");
            var derived = new Derived();
            container.Add(derived);
            // Only a Derived is stored, so the Base and IDisposable lookups must match by
            // assignability.
            Assert.Same(derived, container.Get<Base>());
            Assert.Same(derived, container.Get<IDisposable>());
            var newer = new Derived();
            // The second Derived takes the first one's place under Derived, and the exact Base
            // entry then wins over the assignable Derived.
            container.Add(newer).Add(typeof(Base), new Base());
            Assert.Same(newer, container.Get<Derived>());
            Assert.IsType<Base>(container.Get<Base>());
            // Nothing stored is assignable to Token, so the lookup gives null.
            Assert.Null(container.Get<Token>());
        }

        [Fact]
        public void NamedLookupOfUnknownNameOrTypeGivesDefaultAfterCallbacks()
        {
            var container = new Container("c", "d");
            // With no callbacks registered, an unknown name gives null directly.
            Assert.Null(container.Get<Token>("unknown"));
            var calls = 0;
            // Adds the name but never the requested type, so the callback runs a second time.
            container.RegisterObjectGetCallbacknamed((name, type, handle) =>
            {
                calls++;
                handle.Add(name, new Base());
            });
            Assert.Null(container.Get<Token>("n"));
            Assert.Equal(2, calls);
        }

        [Fact]
        public void RemoveComparesByReferenceAndDropsEmptyNames()
        {
            var container = new Container("c", "d");
            var kept = new Token();
            var removed = new Token();
            container.Add(kept).Add("n", removed);
            var calls = 0;
            container.RegisterObjectGetCallbacknamed((name, type, handle) =>
            {
                calls++;
                handle.Add(name, new Token());
            });
            // Only removed goes, although Token.Equals calls kept equal to it.
            container.Remove(removed);
            Assert.Same(kept, container.Get<Token>());
            // The callback adds a Token, not a Base, under "n", so this lookup stays null.
            Assert.Null(container.Get<Base>("n"));
            // A kept but empty name would get one callback run; a dropped one gets two.
            Assert.Equal(2, calls);
        }

        [Fact]
        public void DisposedCopyIsNoLongerReached()
        {
            var original = new Container("c", "d");
            var token = new Token();
            original.Add(token);
            var copy = original.Clone();
            copy.Dispose();
            // Adding the token back to the disposed copy and then removing it from the original
            // shows that the original no longer forwards Remove to that copy.
            copy.Add(token);
            original.Remove(token);
            Assert.Null(original.Get<Token>());
            Assert.Same(token, copy.Get<Token>());
        }
    }
}

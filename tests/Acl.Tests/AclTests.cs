using System;
using System.IO;
using Xunit;

namespace Acl.Tests
{
    public class AclTests
    {
        private const int Read = 1, Edit = 2, ChangeSecurity = 4;

        // One ACE in the versioned layout: id, pseudo-user flag, rights (low byte defined, high byte allowed).
        private static void Ace(BinaryWriter w, int id, int allowed, int denied)
        {
            w.Write(id);
            w.Write(false);
            w.Write((ushort)((allowed | denied) | (allowed << 8)));
        }

        // A component: status, named ACL, current user, ACEs given as (id, allowed, denied) triples, no overridability ACEs.
        private static void Component(BinaryWriter w, int status, params int[] aces)
        {
            w.Write(status);
            w.Write(int.MinValue);
            w.Write(int.MinValue);
            w.Write((uint)(aces.Length / 3));
            for (int i = 0; i < aces.Length; i += 3)
                Ace(w, aces[i], aces[i + 1], aces[i + 2]);
            w.Write(0u);
        }

        // A version-14 ACL: custom component, automatic components keyed 1, 2, ..., checkout, no secondary ACL.
        private static byte[] Acl(int checkedOutTo, Action<BinaryWriter> custom, params Action<BinaryWriter>[] automatic)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter w = new BinaryWriter(stream);
            w.Write(0u);
            w.Write(14u);
            custom(w);
            w.Write((uint)automatic.Length);
            for (int i = 0; i < automatic.Length; i++)
            {
                w.Write(i + 1);
                automatic[i](w);
            }
            w.Write(checkedOutTo);
            w.Write(false);
            w.Write(false);
            return stream.ToArray();
        }

        private static CM_ACL FromBytes(byte[] bytes)
        {
            CM_ACL acl = new CM_ACL();
            long read = 0;
            acl.SetFromBytes(bytes, 0, ref read);
            Assert.Equal(bytes.Length, read);
            return acl;
        }

        private static void AssertRights(CM_ACLComponent component, int subject, int allowed, int denied)
        {
            byte a = 0, d = 0;
            component.GetAccess(CM_ACEData.sm_ataOBJECTACCESS, new[] { subject }, ref a, ref d);
            Assert.Equal(allowed, a);
            Assert.Equal(denied, d);
        }

        [Fact]
        public void AclReadFromBytesGivesTheEntriesWritten()
        {
            CM_ACL acl = FromBytes(Acl(int.MinValue, w => Component(w, 0, 7, Read | Edit, ChangeSecurity, 20, Read, Edit)));

            Assert.False(acl.IsEmpty());
            Assert.False(acl.HasCheckedOutToUser());
            AssertRights(acl.AccessCustomComponent(), 7, Read | Edit, ChangeSecurity);
            AssertRights(acl.AccessCustomComponent(), 20, Read, Edit);
            AssertRights(acl.AccessCustomComponent(), 8, 0, 0);
            Assert.True(acl.CheckObjectAccess(new[] { 7 }, Read | Edit));
            Assert.False(acl.CheckObjectAccess(new[] { 7, 20 }, Edit));
            Assert.False(acl.CheckObjectAccess(new[] { 8 }, Read));
        }

        [Fact]
        public void LegacyAclMergesARepeatedEntryAndDenyWins()
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter w = new BinaryWriter(stream);
            w.Write(2u);
            w.Write(7);
            w.Write((ushort)(Read | Edit | ((Read | Edit) << 8)));
            w.Write(7);
            w.Write((ushort)Edit);

            CM_ACL acl = FromBytes(stream.ToArray());

            AssertRights(acl.AccessCustomComponent(), 7, Read, Edit);
        }

        [Fact]
        public void CheckedOutUserKeepsReadAndEdit()
        {
            byte[] bytes = Acl(7, w => Component(w, 0, 7, 0, Read | Edit | ChangeSecurity, 8, Read | Edit, 0));
            CM_ACL acl = FromBytes(bytes);

            Assert.Equal(7, acl.GetCheckedOutToUser());
            Assert.True(acl.CheckObjectAccess(new[] { 7 }, Read | Edit | ChangeSecurity));
            Assert.True(acl.CheckObjectAccess(new[] { 8 }, Read | Edit));
            Assert.False(acl.CheckObjectAccess(new[] { 8 }, ChangeSecurity));
        }

        [Fact]
        public void AutomaticComponentNarrowsRightsUnlessDeleted()
        {
            Action<BinaryWriter> custom = w => Component(w, 0, 7, Read | Edit, 0);

            CM_ACL narrowed = FromBytes(Acl(int.MinValue, custom, w => Component(w, 0, 7, Read | Edit | ChangeSecurity, 0), w => Component(w, 0, 7, Read, 0)));
            Assert.True(narrowed.CheckObjectAccess(new[] { 7 }, Read));
            Assert.False(narrowed.CheckObjectAccess(new[] { 7 }, Edit));
            Assert.False(narrowed.CheckObjectAccess(new[] { 7 }, ChangeSecurity));

            CM_ACL deleted = FromBytes(Acl(int.MinValue, custom, w => Component(w, CM_ACLComponent.M_ACLCOMPONENT_STATUS_DELETED, 7, Read, Edit)));
            Assert.True(deleted.CheckObjectAccess(new[] { 7 }, Read | Edit));
        }

        [Fact]
        public void StructVersionOutsideTheSupportedRangeIsRefused()
        {
            byte[] bytes = Acl(int.MinValue, w => Component(w, 0));
            bytes[4] = 15;
            CM_ACL acl = new CM_ACL();
            long read = 0;

            Assert.Throws<ArgumentException>(() => acl.SetFromBytes(bytes, 0, ref read));
        }
    }
}

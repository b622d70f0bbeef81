/*
 * Checks the Contacts class. It covers contact folders with optional parents, the two
 * folder-listing methods, uploading contacts, the two item-listing methods, and how UploadContact
 * strips and rewrites fields before storing. Results are read back from the mailbox, and refusals
 * are checked through the ref error string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MOCommunicator;
using Xunit;

namespace MOCommunicator.Tests
{
    public class ContactTests : StandInTest
    {
        [Fact]
        public void GetContactFoldersAndGetFolders_ListRootAndChildFolders()
        {
            string error = string.Empty;
            string parent = Contacts.CreateContactFolder(ref error, User, "Clients");
            string child = Contacts.CreateContactFolder(ref error, User, "Europe", parent);

            Assert.Equal("Clients", Contacts.GetContactFolders(ref error, User).Single().displayName);
            // GetContactFolders returns objects with lowercase displayName and id, while
            // GetFolders returns DisplayName and Id. Without a parent only the root-level folder
            // appears, and with the parent's id only its child appears.
            Assert.Equal(child, Contacts.GetContactFolders(ref error, User, parent).Single().id);
            Assert.Equal(new[] { "Clients" }, Contacts.GetFolders(ref error, User).Select(f => f.DisplayName));
            Assert.Equal(string.Empty, error);
        }

        [Fact]
        public void CreateContactFolderAndCreateFolder_ReturnTheNewIds()
        {
            string error = string.Empty;
            string id = Contacts.CreateContactFolder(ref error, User, "Suppliers");
            string child = Contacts.CreateFolder("Local", id, User, ref error);

            Assert.False(string.IsNullOrEmpty(child), error);
            Assert.Equal(new[] { id }, Contacts.GetFolders(ref error, User).Select(f => f.Id));
            Assert.Equal(new[] { child }, Contacts.GetFolders(ref error, User, id).Select(f => f.Id));
        }

        [Fact]
        public void UploadContact_StoresItInTheFolder()
        {
            string error = string.Empty;
            string folder = Contacts.CreateContactFolder(ref error, User, "People");

            string id = Contacts.UploadContact(new Contact { displayName = "Ann Lee", jobTitle = "Buyer" }, User, folder, ref error);

            Contact stored = Contacts.GetContactItemsList(ref error, User, folder).Single();
            Assert.Equal(id, stored.Id);
            Assert.Equal("Buyer", stored.jobTitle);
            // The listing reports the folder the contact was filed in as its parentFolderId.
            Assert.Equal(folder, stored.parentFolderId);
        }

        [Fact]
        public void GetContactItemsLists_ReadBetaAndV1()
        {
            string error = string.Empty;
            Contacts.UploadContact(new Contact { displayName = "Root one" }, User, null, ref error);

            Assert.Equal("Root one", Contacts.GetContactItemsList(ref error, User).Single().displayName);
            // With no folder given, both listing methods must return the same contact from the
            // root contacts folder.
            Assert.Equal("Root one", Contacts.GetContactItemsListInResponse(ref error, User).Single().displayName);
            Assert.Equal(string.Empty, error);
        }

        [Fact]
        public void UploadContact_CleansTheContactBeforePosting()
        {
            string error = string.Empty;
            var contact = new Contact
            {
                Id = "old-id",
                ODataEtag = "W/\"old\"",
                changeKey = "old",
                displayName = "Ben Cho",
                mobilePhone = "555-0100",
                businessPhones = new List<string> { "555-0101" },
                primaryEmailAddress = new EmailAddress { address = "ben@example.com" },
                gender = "Unspecified",
                categories = new List<string>(),
                phones = new List<Phone>
                {
                    new Phone { Type = "Home", Number = "111" },
                    new Phone { Type = "home", Number = "222" },
                    new Phone { Type = "Mobile", Number = "" },
                    new Phone { Type = "Mobile", Number = "333" }
                },
                personalNotes = @"{\rtf1\ansi{\fonttbl{\f0 Arial;}}{\colortbl;\red255\green0\blue0;}\f0 Caf\'e9 line\par Second \u8364? end}"
            };

            string id = Contacts.UploadContact(contact, User, null, ref error);

            Contact stored = Contacts.GetContactItemsList(ref error, User).Single();
            Assert.Equal(id, stored.Id);
            // UploadContact changes the object it is given: Id, ODataEtag and changeKey are
            // cleared on the caller's contact.
            Assert.Null(contact.Id);
            Assert.Null(contact.ODataEtag);
            Assert.Null(contact.changeKey);
            // mobilePhone, businessPhones, primaryEmailAddress, gender "Unspecified" and the empty
            // categories list all come back null.
            Assert.Null(stored.mobilePhone);
            Assert.Null(stored.businessPhones);
            Assert.Null(stored.primaryEmailAddress);
            Assert.Null(stored.gender);
            Assert.Null(stored.categories);
            // Phones are deduplicated by type ignoring case, and entries with an empty number are
            // dropped. Home:111 is kept, home:222 is dropped as a repeat, the empty Mobile is
            // dropped and Mobile:333 is kept.
            Assert.Equal(new[] { "Home:111", "Mobile:333" }, stored.phones.Select(p => p.Type + ":" + p.Number));
            Assert.Equal("Café line\nSecond € end", stored.personalNotes);

            Contacts.UploadContact(new Contact { displayName = "Html", personalNotes = "<div>Hi &amp; bye</div><p>Next<br>line</p>" }, User, null, ref error);
            // HTML notes are flattened too: &amp; decodes to &, and the div, p and br boundaries
            // become newlines. Last() picks this second upload.
            Assert.Equal("Hi & bye\nNext\nline", Contacts.GetContactItemsList(ref error, User).Last().personalNotes);
        }

        [Fact]
        public void HarmlessMistakes_AreRefusedWithAReason()
        {
            string error = string.Empty;
            Assert.Null(Contacts.CreateContactFolder(ref error, User, " "));
            Assert.Equal("Display name is required.", error);

            Assert.Null(Contacts.UploadContact(null, User, null, ref error));
            Assert.Equal("Contact is null.", error);

            Contacts.CreateContactFolder(ref error, User, "Twice");
            // The repeat returns null and overwrites error with "Conflict", replacing the earlier
            // "Contact is null.".
            Assert.Null(Contacts.CreateContactFolder(ref error, User, "Twice"));
            Assert.Equal("Conflict", error);

            // Mail.CreateFolder refuses a blank name by returning an empty string, not null as the
            // contact methods do.
            Assert.Equal(string.Empty, Mail.CreateFolder("", null, User, ref error));
            Assert.Equal("Folder name cannot be null or empty.", error);
        }
    }
}

/*
 * Checks the UserDefinedCalls file helpers on a fresh temporary folder, and checks list matching
 * in XmlQueryRecord. Neither needs the database, so the class is outside the fixture collection.
 */
using System.Collections.Generic;
using System.IO;
using TypicalWorkloadOnServer;
using WorkLoadAddin;
using Xunit;

namespace WorkloadTests
{
    public class FileAndRecordTests
    {
        [Fact]
        public void FileRoutinesSeeAndDeleteOnlyMatchingFiles()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(folder, "a.xel"), "");
            File.WriteAllText(Path.Combine(folder, "b.xel"), "");
            File.WriteAllText(Path.Combine(folder, "keep.txt"), "");

            Assert.True(UserDefinedCalls.FN_IsFileExists(Path.Combine(folder, "a.xel")));
            Assert.False(UserDefinedCalls.FN_IsFileExists(Path.Combine(folder, "missing.xel")));
            // A path whose folder is missing and a bare relative name both count as not existing.
            Assert.False(UserDefinedCalls.FN_IsFileExists(Path.Combine(folder, "missing", "a.xel")));
            Assert.False(UserDefinedCalls.FN_IsFileExists("a.xel"));

            // The wildcard pattern deletes both .xel files and leaves keep.txt in place.
            UserDefinedCalls.PG_DeleteFile(Path.Combine(folder, "*.xel"));
            Assert.Equal(new[] { Path.Combine(folder, "keep.txt") }, Directory.GetFiles(folder));
        }

        [Fact]
        public void IsListOfValExistsFindsOnlyAStoredList()
        {
            XmlQueryRecord record = new XmlQueryRecord(1, "SELECT @VAR1, @VAR2", 1, 2, "dql");
            record.Parameters.Add(new List<string> { "5", "'x'" });

            // A stored list matches only when every value is the same, so changing one value gives
            // false.
            Assert.True(record.IsListOfValExists(new List<string> { "5", "'x'" }));
            Assert.False(record.IsListOfValExists(new List<string> { "5", "'y'" }));
        }
    }
}

/*
 * Saves a Note with no values set and reads it back in a new context, checking that its State and
 * Created columns took their attribute defaults.
 */
using Microsoft.EntityFrameworkCore;

namespace DrasaFen.ProjectBase.EntityFramework.Tests;

public class DefaultValueTests
{
	[Fact]
	public void UnsetColumnsOfAnAddedEntityTypeTakeTheirAttributeDefaults()
	{
		using var database = new TestDatabase();
		using (var context = database.NewContext())
		{
			context.Add(new Note());
			context.SaveChanges();
		}

		using var reading = database.NewContext();
		var note = reading.Set<Note>().Single();
		Assert.Equal("draft", note.State);
		Assert.NotNull(note.Created);
	}
}

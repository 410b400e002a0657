using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;

public class DataTests
{
	[Fact]
	public void LanguagesAreReadAndFoundByCode()
	{
		TestDb.Open();
		CMN.Language.LoadList(CMN.Language.Database.Open, null);
		Assert.Equal(new[] { "en", "de", "sl" }, CMN.Language.Items.Select(l => l.Code).Take(3));
		CMN.Language de = CMN.Language.Find("de");
		Assert.Equal("German", de.Name);
		Assert.Equal("de - German", de.FullName);
		Assert.Same(de, CMN.Language.Find(de.Id));
		Assert.Null(CMN.Language.Find("xx"));
	}
}

using UnityEngine;
using Xunit;

// The demographics panel of the account settings.
public class DemographicsTests
{
    [Fact]
    public void AUserWithNoGenderSeesItAsNotEnteredAndChoosingOneIsKept()
    {
        TestHost.Reset();
        TestHost.SignUp();
        TestHost.OpenMenu();
        var panel = TestHost.FindAny<DemographicsPanel>();

        panel.configurePanel();
        TestHost.Run(2f);
        Assert.Equal(DemographicData.Gender.NotListed, UserDataManager.instance.demographics.gender);
        Assert.EndsWith(": not entered", panel._genderDropDown._mainButton.caption);

        panel._genderDropDown.transform.Find(Localization.Get("Demographics_Gender_Female")).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        Assert.Equal(DemographicData.Gender.Female, UserDataManager.instance.demographics.gender);
    }
}

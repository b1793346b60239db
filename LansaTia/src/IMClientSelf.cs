/*
 * Represents the signed-in user for IMClient. SignIn creates one with a reference to the client,
 * and IMClient.Self exposes it. The class declares the phone and resiliency-mode events required
 * by its events interface. Its Contact property returns null and PhotoDisplayed returns true, so
 * callers of Self.Contact must handle a missing contact.
 */
using Microsoft.Office.Uc;
using System;
using System.Runtime.InteropServices;

namespace LansaTia
{
  /// <summary>
  /// As with IMClient, ComSourceInterfaces names the events interface that COM sinks attach to for
  /// the events declared below.
  /// </summary>
  [ClassInterfaceAttribute(ClassInterfaceType.None)]
  [ComSourceInterfacesAttribute(typeof(_ISelfEvents))]
  [ComVisibleAttribute(true)]

  public class IMClientSelf : Self, ISelf, _ISelfEvents_Event
  {
    /// <summary>
    /// This is a back-reference to the IMClient whose SignIn created this object, and it is
    /// assigned once in the constructor.
    /// </summary>
    private IMClient client;

    public IMClientSelf(IMClient client)
    {
      this.client = client;
    }

    ~IMClientSelf()
    {

    }

    /// <summary>
    /// No code in this class raises either event; subscribers can attach, but only other code could
    /// invoke them.
    /// </summary>
    public event _ISelfEvents_OnPhonesChangedEventHandler OnPhonesChanged;

    public event _ISelfEvents_OnResiliencyModeChangedEventHandler OnResiliencyModeChanged;

    public bool CanSetPhone(ContactEndpointType _phoneType)
    {
        throw new NotImplementedException();
    }

    public Contact Contact
    {
        get { return null; }
    }

    public Phone CreatePhone(ContactEndpointType _phoneType, string _phoneUri, bool _toBePublished = false)
    {
        throw new NotImplementedException();
    }

    public Phone GetPhone(ContactEndpointType _phoneType)
    {
        throw new NotImplementedException();
    }

    public CustomAvailabilityState[] GetPublishableCustomAvailabilityStates(int _localeId = 0)
    {
        throw new NotImplementedException();
    }

    public object GetSettingInternal(SettingItemTypeInternal _settingItem)
    {
        throw new NotImplementedException();
    }

    public bool IsInResiliencyMode
    {
        get { throw new NotImplementedException(); }
    }

    public AccessPermission[] Permissions
    {
        get { throw new NotImplementedException(); }
    }

    public Phone[] Phones
    {
        get { throw new System.NotImplementedException(); }
    }

    public bool PhotoDisplayed
    {
        get { return true; }
    }

    public AsynchronousOperation PublishContactInformation(PublishableContactInformationType[] _publishablePresenceItemTypes, object[] _publishablePresenceItemValue, 
      object _selfCallback, object _state)
    {
        throw new NotImplementedException();
    }

    public AsynchronousOperation RemovePhone(ContactEndpointType _phoneType, object _selfCallback, object _state)
    {
        throw new NotImplementedException();
    }

    public AsynchronousOperation SetPhone(ContactEndpointType _phoneType, string _phoneUri, bool _toBePublished, object _selfCallback, object _state)
    {
        throw new NotImplementedException();
    }

    public AsynchronousOperation SetPhones(Phone[] _phones, object _selfCallback, object _state)
    {
        throw new NotImplementedException();
    }

    public ContactEndpoint TestCallEndpoint
    {
        get { throw new NotImplementedException(); }
    }
  }
}

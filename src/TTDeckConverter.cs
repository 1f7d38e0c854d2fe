/*
 * Moves decks from the old flat decklist folder into a per-deck, per-item folder tree under
 * persistentDataPath/decks. StartConversion reads each old trash*.dat and deck*.dat file with
 * BinaryFormatter and records, in four dictionaries, where deck files, deck items, command files
 * and preview images should go. Only after all decks are read are the files copied or written, in
 * that order. The dictionaries are cleared and refilled by LoadDecksFromFile, so the move methods
 * need it to run first. Last, the old folder is renamed to backup_v1-0.
 */
using System.IO;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization.Formatters.Binary;


public class TTDeckConverter : KGFObject
{
	/// <summary>
	/// Maps each old deck file path to its new data.dat path.
	/// </summary>
	private Dictionary<string, string> itsMovingPathsDecks = new Dictionary<string, string>();
	/// <summary>
	/// Maps each new item data.dat path to the deserialized item that will be written there.
	/// </summary>
	private Dictionary<string, TTDeckItem> itsDeckItemPaths = new Dictionary<string, TTDeckItem>();
	/// <summary>
	/// Maps old command and preview file paths to new paths; Add throws if one old file matches a
	/// second item, which ends that deck's loop early.
	/// </summary>
	private Dictionary<string, string> itsMovingPathsDeckItemCommands = new Dictionary<string, string>(); 
	private Dictionary<string, string> itsMovingPathsDeckItemPreviews = new Dictionary<string, string>();

	/// <summary>
	/// Creating the folder here means every path helper below also makes its folder as a side
	/// effect.
	/// </summary>
	private string GetPathToDecks()
	{
		string aPath = UnityEngine.Application.persistentDataPath + "/decks";
		if (!Directory.Exists(aPath))
		{
			Directory.CreateDirectory(aPath);
		}

		return aPath;
	}
	
	/// <summary>
	/// The folder name is the cleaned name plus "_" and the ID, e.g. name "A/B" and ID "7" give
	/// decks/A_B_7.
	/// </summary>
	private string GetPathToDeck(string theDeckName, string theDeckID)
	{
		string aPath = GetPathToDecks();
		aPath += "/" + GetSafeFileName(theDeckName) + "_" + theDeckID;
		if (!Directory.Exists(aPath))
		{
			Directory.CreateDirectory(aPath);
		}

		return aPath;
	}

	/// <summary>
	/// A null name returns null, which the concatenation in GetPathToDeck turns into an empty
	/// string, e.g. "decks/_7".
	/// </summary>
	internal static string GetSafeFileName(string theName)
	{
		if (theName == null)
		{
			return theName;
		}
		foreach (char aChar in Path.GetInvalidFileNameChars())
		{
			theName = theName.Replace(aChar, '_');
		}
		return theName;
	}

	/// <summary>
	/// Builds and creates all three levels: decks, the deck folder and the item folder.
	/// </summary>
	private string GetPathToDeckItem(string theDeckName, string theDeckID, string theDeckItemID)
	{
		string aPath = GetPathToDeck(theDeckName, theDeckID);
		aPath += "/" + theDeckItemID;
		if (!Directory.Exists(aPath))
		{
			Directory.CreateDirectory(aPath);
		}

		return aPath;
	}

	// Old stuff

	private string GetPathToDeckListOld()
	{
		return UnityEngine.Application.persistentDataPath + "/decklist";
	}

	
	private string GetPathCommandsOld(string theDeckItemID)
	{
		string aPath = GetPathToDeckListOld() + "/item_commands_" + theDeckItemID + ".dat";
		return aPath;
	}

	private string GetPathScreenshotOld(string theDeckItemID)
	{
		string aPath = GetPathToDeckListOld() + "/item_screenshot_" + theDeckItemID + ".png";
		return aPath;
	}

	/// <summary>
	/// Returns false without touching any files when the old folder is missing, otherwise true even
	/// if single decks or copies failed.
	/// </summary>
	private bool LoadDecksFromFile()
	{
		this.itsMovingPathsDecks.Clear();
		this.itsDeckItemPaths.Clear();
		this.itsMovingPathsDeckItemCommands.Clear();
		this.itsMovingPathsDeckItemPreviews.Clear();
		
		if (Directory.Exists(GetPathToDeckListOld()))
		{
			// Trash files are put ahead of deck files, so they are read first.
			string[] aFileNamesFinal = Directory.GetFileSystemEntries(GetPathToDeckListOld(), "trash*.dat");
			string[] aFileNames = Directory.GetFileSystemEntries(GetPathToDeckListOld(), "deck*.dat");
			List<string> aList = new List<string>();
			aList.AddRange(aFileNamesFinal);
			aList.AddRange(aFileNames);
			aFileNamesFinal = new string[aList.Count];
			aList.CopyTo(aFileNamesFinal);

			// decks for converting
			string[] aListOfAllDecks = Directory.GetFileSystemEntries(GetPathToDeckListOld(),  "*.dat");
			// Every .dat and .png in the old folder is later searched by item ID.
			string[] aListOfPngFiles = Directory.GetFileSystemEntries(GetPathToDeckListOld(),  "*.png");
			
			UnityEngine.Debug.Log("aFinalListOfAllDecks: " + aFileNamesFinal.Length);
			UnityEngine.Debug.Log("aListOfDatFiles: " + aListOfAllDecks.Length);
			UnityEngine.Debug.Log("aListOfPngFiles: " + aListOfPngFiles.Length);

			for (int i = 0; i < aFileNamesFinal.Length; i++)
			{
				UnityEngine.Debug.Log("aDeck: " + aFileNamesFinal[i]);
				
				BinaryFormatter aFormatter = new BinaryFormatter();
				string aPath = aFileNamesFinal[i];

				try
				{
					UnityEngine.Debug.Log("Loading: " + aPath);
					
					using (FileStream aStream = File.OpenRead(aPath))
					{
						TTDeck aDeck = (TTDeck)aFormatter.Deserialize(aStream);
						
						string aDeckName = aDeck.GetName();
						UnityEngine.Debug.Log("aDeckName: " + aDeckName);
						
						string aDeckID = aDeck.itsID;

						// update my deck id if we load an old deck
						if (aDeckName == "My Deck")
						{
							// A deck named "My Deck" gets the fixed itsMyDeckID before any path is
							// built, so its folder uses that ID and the deck list registers it.
							aDeckID = TTDeckList.itsMyDeckID;
							aDeck.itsID = aDeckID;
							KGFAccessor.GetObject<TTDeckList>().SetMyDeck(aDeck);
						}
						
						// write deck to new location
						string aPathForDeckData = this.GetPathToDeck(aDeckName, aDeckID) + "/data.dat";
						this.itsMovingPathsDecks.Add(aPath, aPathForDeckData);
						
						// The serialized list is used because the other item list is NonSerialized
						// and is empty after loading.
						List<TTDeckItem> aDeckItems = aDeck.GetDeckItemsForConverter();
						for (int j = 0; j < aDeckItems.Count; j++)
						{
							TTDeckItem aDeckItem = aDeckItems[j];
							string aDeckItemID = aDeckItem.itsID;
							
							// save deckitem locations to dictionary for later writing
							string aPathForDeckItemData = this.GetPathToDeckItem(aDeckName, aDeckID, aDeckItemID) + "/data.dat";
							this.itsDeckItemPaths.Add(aPathForDeckItemData, aDeckItem);

							string aPathForCommands = this.GetPathToDeckItem(aDeckName, aDeckID, aDeckItemID) + "/commands.dat";
							foreach (string aFileName in aListOfAllDecks)
							{
								// Matches by substring of the full path, so any old file whose
								// name holds the item ID, such as item_commands_<id>.dat, is
								// taken.
								if (aFileName.Contains(aDeckItemID))
								{
									this.itsMovingPathsDeckItemCommands.Add(aFileName, aPathForCommands);
								}
							}

							string aPathForScreenshot = this.GetPathToDeckItem(aDeckName, aDeckID, aDeckItemID) + "/preview.png";
							foreach (string aFileName in aListOfPngFiles)
							{
								if (aFileName.Contains(aDeckItemID))
								{
									this.itsMovingPathsDeckItemPreviews.Add(aFileName, aPathForScreenshot);
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					// A deck that fails is logged and skipped, but paths it added before the
					// failure stay and are still processed.
					UnityEngine.Debug.LogError("could not load set from file:" + aPath + "/" + ex);
				}
			}

			// copy and write
			this.MoveDecksToNewPaths();
			// Deck files are copied first, then items are written, then commands and previews are
			// copied; each step keeps going past single failures.
			this.WriteDeckItems(); // commands are written later
			this.MoveDeckItemCommandsToNewPaths();
			this.MoveDeckItemPreviewsToNewPaths();
			
			// Runs even after failed copies; the old files are kept under the backup name.
			this.RenameOldDeckFolder();

			return true;
		}
		else
		{
			return false;
		}
	}

	/// <summary>
	/// File.Copy does not overwrite, so a target that already exists is logged as an error and left
	/// as it is.
	/// </summary>
	private void MoveDecksToNewPaths()
	{
		foreach (KeyValuePair<string, string> aPair in this.itsMovingPathsDecks)
		{
			try
			{
				File.Copy(aPair.Key, aPair.Value);
			}
			catch (Exception ex)
			{
				UnityEngine.Debug.LogError("cannot move file:" + aPair.Key + " to: " + aPair.Value + " " + ex);
			}
		}
	}
	
	/// <summary>
	/// Fails and logs if backup_v1-0 already exists, leaving the old folder where it is.
	/// </summary>
	private void RenameOldDeckFolder()
	{
		string aOldDirectory = this.GetPathToDeckListOld();
		string aNewDirectory =  UnityEngine.Application.persistentDataPath + "/backup_v1-0";
		
		try
		{
			Directory.Move(aOldDirectory, aNewDirectory);
		}
		catch (Exception ex)
		{
			UnityEngine.Debug.LogError("cannot rename directory:" + aOldDirectory + " to: " + aNewDirectory + " " + ex);
		}
	}

	/// <summary>
	/// Items are written from memory rather than copied, since they were stored inside the old deck
	/// file.
	/// </summary>
	private void WriteDeckItems()
	{
		// write
		foreach (KeyValuePair<string, TTDeckItem> aPair in this.itsDeckItemPaths)
		{
			try
			{
				BinaryFormatter aFormatter1 = new BinaryFormatter();
				using (FileStream aStream1 = File.OpenWrite(aPair.Key))
				{
					aFormatter1.Serialize(aStream1, aPair.Value);
				}
			}
			catch (Exception ex)
			{
				UnityEngine.Debug.LogError("cannot write deckitem to:" + aPair.Key + " " + ex);
			}
		}
	}

	private void MoveDeckItemCommandsToNewPaths()
	{
		foreach (KeyValuePair<string, string> aPair in this.itsMovingPathsDeckItemCommands)
		{
			try
			{
				File.Copy(aPair.Key, aPair.Value);
			}
			catch (Exception ex)
			{
				UnityEngine.Debug.LogError("cannot move file:" + aPair.Key + " to: " + aPair.Value + " " + ex);
			}
		}
	}

	private void MoveDeckItemPreviewsToNewPaths()
	{
		foreach (KeyValuePair<string, string> aPair in this.itsMovingPathsDeckItemPreviews)
		{
			try
			{
				File.Copy(aPair.Key, aPair.Value);
			}
			catch (Exception ex)
			{
				UnityEngine.Debug.LogError("cannot move file:" + aPair.Key + " to: " + aPair.Value + " " + ex);
			}
		}
	}

	/// <summary>
	/// The only public entry; true means an old folder was found and processed.
	/// </summary>
	public bool StartConversion()
	{
		return this.LoadDecksFromFile();
	}
}

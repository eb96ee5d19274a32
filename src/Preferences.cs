 public class Profile
 {
     public string Pool; public string Wallet; public int Workers; public string Worker = "worker"; public string Password = "x"; public string Nock = "";
 }

 public class Preferences
 {
     public string Coin = "PEARL";
     public Profile Pearl = new Profile { Pool = "pool.example:3361", Wallet = "YOUR_PEARL_WALLET_ADDRESS" };
     public Profile Monero = new Profile { Pool = "xmr-eu.kryptex.network:7029", Wallet = "YOUR_MONERO_WALLET_ADDRESS" };
     public Profile Quantus = new Profile { Pool = "pool.example:3371", Wallet = "YOUR_QUANTUS_WALLET_ADDRESS" };
 }

using UnityEngine;
using System.Collections;
using System.Linq;
using System;
using System.Collections.Generic;

public class ShopKeeper : GameFramework
{
    #region Properties
    [HideInInspector]
    public Config _config;
    public Config.Difficulty _currentDifficulty;

    public UIGrid   _productGrid;
    public TweenAlpha _productTween;
    private ShopKeeperProduct[] _products;
    private List<ShopKeeperProduct> _activeProducts;

    public UIGrid _shelvesGrid;
    public TweenAlpha _shelvesTween;
    private ShopKeeperShelf[] _shelves;
    private List<ShopKeeperShelf> _activeShelves;

    private float _entireRowFrequency = 1.0f;           // The percent frequency of all items in a row comes from the answers
    private float _entireColumnFrequency = 1.0f;        // The percent frequency of all items in a column comes from the answers
    private float _defaultShelfHeight;                  // The default grid height set in the editor, tells the system how to divide the height
    private float _shelfTweenDuration;                  // How long it takes for an entire grid to tween in and out
    public float _shelfHeightPadding = 0;               // How much padding each shelf should get to fit products in it

    public int _minProductsPerRow;                      // The minimum number of products that should be in each rows
    public int _maxProductsPerRow;                      // The max number of products in a row before it starts creating a second row
    private int _defaultProductGridWidth;               // The products grid width set in editor, tells the game how to space out products in the grid.

    public string _emptyProductSprite;                  // The default, transparent product sprite

    public string[] _productNames;                      //All product atlas sprite names

    private float _reserveTime;                         //Reserve time to input
    private bool _leveledDown;

    private Dictionary<ShopKeeperShelfSlot, string> _correctAnswers; // Slot and Productnames that should be input
    private TestState _currentState;
    private Stats _stats;

    #region Sounds
    public AudioClip _correctClip;
    public AudioClip _incorrectClip;
    public AudioClip _productDropOnShelfClip;
    public AudioClip _productDropOnGridClip;
    public AudioClip _productAppear;
    public AudioClip _stageCompleteClip;
    public AudioClip _gameOverClip;
    #endregion
    #endregion

    #region Methods
    [ContextMenu("Save Config Now")]
    protected override void SaveConfig()
    {
        _config.Save<Config>( "shopKeeperConfig.xml" );
    }

    [ContextMenu("Load Config Now")]
    protected override void LoadConfig()
    {
        Config c = _config.Load<Config>( "shopKeeperConfig.xml"
                                            , "lowestDifficulty", "highestDifficulty", "difficultyWeights"
                                            );
        // A failed load keeps the config that is already assigned.
        if (c != null)
            _config = c;
    }

    #region Built-In Methods
    private void Start()
    {
        _products = _productGrid.GetComponentsInChildren<ShopKeeperProduct>();
        _defaultProductGridWidth = (int)_productGrid.cellWidth;

        _shelves = _shelvesGrid.GetComponentsInChildren<ShopKeeperShelf>();
        _defaultShelfHeight = _shelvesGrid.cellHeight;
        // The tween duration is read from a single slot, so every slot's fade is expected to share
        // it.
        _shelfTweenDuration = FindObjectOfType<ShopKeeperShelfSlot>().GetComponent<TweenAlpha>().duration;

        _productTween.ResetToBeginning();
        _shelvesTween.ResetToBeginning();

        startGame();
    }
    #endregion

    public override void RestartGame()
    {
        // A restart is ignored unless the previous game has finished.
        if( _currentState == TestState.GameComplete )
            startGame();
    }

    protected override void OnDismissIntro()
    {
        base.OnDismissIntro();

        // Only the first dismissal starts play. Later dismissals leave the state alone.
        if (_currentState == TestState.ShowingInfo )
        {
            _menuBar.maxTime = _currentDifficulty.levelTime;
            _currentState = TestState.Starting;
        }
    }

    private void startGame()
    {
        calculateCurrentDifficulty();

        // Shifts the starting level by the configured offset, limited by maxLevel.
        _currentLevel = ApplyRestartOffset( _currentLevel, _currentDifficulty.restartRankOffset, _config.maxLevel );

        if (_currentSession != null )
            _currentSession.startGame();

        _stats = new Stats();
        _stats.responseTimes = new List<float>();

        _currentState = TestState.Starting;
        StartCoroutine(gameRunner());
    }

    /// <summary>
    /// ShopKeeper does a lot of work dynamically. We let the grids take care of all the spacing and combine that with the answers,rows, and columns to
    /// do animation calculations.
    /// </summary>
    private void setupTest()
    {
        _activeProducts = new List<ShopKeeperProduct>();
        _activeShelves = new List<ShopKeeperShelf>();

        //Adjust shelf grid height
        float newHeight = (_shelves.Length / (float)_currentDifficulty.shelves) * _defaultShelfHeight;
        // Slot and product width shrinks as the answer count grows: 2 or fewer answers give 130, 3
        // give 120, 4 give 110, and anything above gives 100.
        float length = 100;

        if( _currentDifficulty.answers <= 2)
            length = 130;
        else if(_currentDifficulty.answers == 3)
            length = 120;
        else if( _currentDifficulty.answers == 4 )
            length = 110;

        _shelvesGrid.cellHeight = newHeight;

        for (int i=0; i<_shelves.Length; i++)
        {
            //Get correct number of shelves
            if (i < _currentDifficulty.shelves)
            {
                if (!_shelves[i].gameObject.activeSelf)
                    _shelves[i].gameObject.SetActive(true);

                _shelves[i].height = Mathf.RoundToInt(_shelvesGrid.cellHeight + _shelfHeightPadding);
                _shelves[i].columns = _currentDifficulty.columns;

                _activeShelves.Add(_shelves[i]);

                //Reset all shelves within the dynamically re-sized grid.
                for (int j = 0; j<_currentDifficulty.columns; j++)
                {
                    _shelves[i][j].Reset();
                    _shelves[i][j].allowDrop = false;
                    _shelves[i][j].width = length;
                    // The drop collider is 1.3 times wider than the slot and 0.8 times its width
                    // in height. Raising its centre by 0.4 times the width puts its lower edge at
                    // the slot origin, so a width of 100 gives a 130 by 80 box centred at y 40.
                    _shelves[i][j].GetComponent<BoxCollider>().size = new Vector3(length * 1.3f, length * 0.8f, 0);
                    _shelves[i][j].GetComponent<BoxCollider>().center = new Vector3(0, length * 0.4f, 0);
                }
            }
            else
            {
                _shelves[i].gameObject.SetActive(false);
            }
        }

        _shelvesGrid.Reposition();

        //Generate Codes...
        _correctAnswers = new Dictionary<ShopKeeperShelfSlot, string>();
        // Draws exactly one distinct name per slot, and every branch below removes each name as it
        // uses it, so no name appears twice on the shelves.
        List<string> randomProducts = randomSubset<string>( _currentDifficulty.shelves * _currentDifficulty.columns, _productNames );
        List<string> usedProductNames = new List<string>();

        //Generate Rows or Columns as configured
        //Or just generate a random subset of prouct names
        if( UnityEngine.Random.Range(0, 1f ) < _currentDifficulty.entireColumnFrequency && _currentDifficulty.answers >= _currentDifficulty.shelves )
        {
            int column = UnityEngine.Random.Range(0, _currentDifficulty.columns);

            for (int i = 0; i < _currentDifficulty.shelves; i++)
            {
                string productName = randomValue<string>( randomProducts );

                randomProducts.Remove(productName);
                usedProductNames.Add(productName);

                _activeShelves[i][column].productName = productName;
                _correctAnswers.Add(_activeShelves[i][column], productName);
            }
        }
        else if( UnityEngine.Random.Range(0, 1f ) < _currentDifficulty.entireRowFrequency && _currentDifficulty.answers >= _currentDifficulty.columns )
        {
            int row = UnityEngine.Random.Range(0, _currentDifficulty.shelves);

            for (int i = 0; i < _currentDifficulty.columns; i++)
            {
                string productName = randomValue<string>( randomProducts );

                randomProducts.Remove(productName);
                usedProductNames.Add(productName);

                _activeShelves[row][i].productName = productName;
                _correctAnswers.Add(_activeShelves[row][i], productName);
            }
        }

        //Generate individual correct answers
        while (_correctAnswers.Count < _currentDifficulty.answers)
        {
            int shelfIndex = UnityEngine.Random.Range(0, _activeShelves.Count);
            int columnIndex = UnityEngine.Random.Range(0, _currentDifficulty.columns);

            if (!_correctAnswers.ContainsKey(_activeShelves[shelfIndex][columnIndex]))
            {
                string productName = randomValue<string>( randomProducts );

                randomProducts.Remove(productName);
                usedProductNames.Add(productName);

                _activeShelves[shelfIndex][columnIndex].productName = productName;
                _correctAnswers.Add(_activeShelves[shelfIndex][columnIndex], productName);
            }
        }

        //Randomly fill any empty slots
        foreach (ShopKeeperShelf shelf in _activeShelves)
        {
            for (int i = 0; i<_currentDifficulty.columns; i++)
            {
                if (_correctAnswers.ContainsKey(shelf[i]))
                    continue;

                string productName = randomValue<string>( randomProducts );

                randomProducts.Remove( productName );
                shelf[i].productName = productName;
            }
        }

        //Resize product width to fit size of shelf slots, so I can have true drop and hover over masking
        //Fill products, first by unused names from the answers, choose random names after
        for (int i = 0; i<_products.Length; i++)
        {
            // The index is drawn before the answer check. Once the used names run out, it is drawn
            // from an empty range and never read.
            int randomIndex = UnityEngine.Random.Range(0, usedProductNames.Count);

            // Exactly one tray product is enabled per answer, and each one takes a different
            // answer name in random order.
            if (i < _currentDifficulty.answers)
            {
                if (!_products[i].gameObject.activeSelf)
                    _products[i].gameObject.SetActive(true);

                _products[i].productName = usedProductNames[randomIndex];
                _products[i].width = length;
                usedProductNames.RemoveAt(randomIndex);

                _activeProducts.Add(_products[i]);

                //Setup click events for products
                if (_products[i].onProductClicked == null)
                    _products[i].onProductClicked += onProductClicked;

                //Setup drag events for products
                if (_products[i].onProductDragged == null)
                    _products[i].onProductDragged += onProductDragged;

                //Setup drop events for products
                if (_products[i].onProductDropped == null)
                    _products[i].onProductDropped += onProductDropped;
            }
            else
            {
                _products[i].gameObject.SetActive(false);
            }
        }

        //Setup product grid so that there will always be a max of two lines available for products
        if (_currentDifficulty.answers > 4)
            _productGrid.maxPerLine = Mathf.CeilToInt(Mathf.Max(_minProductsPerRow, _currentDifficulty.answers / 2f));        //maxPerLine should always be 1/2 the total products
        else
            _productGrid.maxPerLine = _currentDifficulty.answers;                                       //If 4 or fewer then just do a single row

        //Manually adjust the cell width so that the grid itself is roughly the same as the shelf grid sizing, this way the product snaping ik works correctly
        _productGrid.cellWidth = (_defaultProductGridWidth * 4f) / _productGrid.maxPerLine;      //The constant multiplier shrinks or expands the cell width for products as needed

        _productGrid.Reposition();

        //Compensate for odd products needing to be centered, centering an empty slot instead of the last product.
        if (_currentDifficulty.answers >= _maxProductsPerRow && _activeProducts.Count % 2 == 1)
        {
            float halfCellWidth = _productGrid.cellWidth / 2.0f;
            for (int i = _productGrid.maxPerLine; i < _activeProducts.Count; i++)
            {
                Vector3 pos = _activeProducts[i].transform.localPosition;
                pos.x += halfCellWidth;
                _activeProducts[i].transform.localPosition = pos;
            }
        }
    }

    /// <summary>
    /// Checks if all products within shopkeeper shelves are correct
    /// </summary>
    private void validateAnswer()
    {
        int numCorrect = 0;
        ShopKeeperProduct[] products = _shelves.SelectMany<ShopKeeperShelf, ShopKeeperShelfSlot>(shelf => shelf.Slots ).Where<ShopKeeperShelfSlot>(slot => slot.visible ).Select<ShopKeeperShelfSlot, ShopKeeperProduct>(slot => slot.Product ).Where<ShopKeeperProduct>(product => product != null ).ToArray();

        // An answer is judged only once the number of products on visible slots equals the number
        // of answers. Before that the state is left unchanged.
        if( products.Length == _correctAnswers.Count )
        {
            bool wasFirstTry = true;
            foreach (ShopKeeperProduct i in products)
            {
                ShopKeeperShelfSlot slot = i.Container;

                if (slot != null && 
                    _correctAnswers.ContainsKey(slot) && 
                    _correctAnswers[slot] == i.productName )
                    numCorrect++;

                // A product that is already scored earned credit at an earlier wrong verdict, so
                // this attempt no longer counts toward total.
                if (i.scored)
                    wasFirstTry = false;
            }

            if (numCorrect == _correctAnswers.Count)
                _currentState = TestState.CorrectAnswer;
            else
                _currentState = TestState.IncorrectAnswer;

            if( wasFirstTry )
                _stats.total++;
        }
    }

    #region Delegate Handlers
    /// <summary>
    /// This delegate is only triggered when a product is dragged off the shelf. Since products can be dragged within shelves, we need to be able to dynamically define
    /// which slots are able to take drags.
    /// </summary>
    /// <param name="product"></param>
    /// <param name="slot"></param>
    private void onProductDragged(ShopKeeperProduct product, ShopKeeperShelfSlot slot)
    {
        if (slot != null)
        {
            slot.productName = _emptyProductSprite;
            slot.Product = null;
            slot.allowDrop = true;
        }
    }

    /// <summary>
    /// This delegate is called when a product is "dropped" anywhere, since the TiltDragDrop is a sprite based drag/drop. This is where all the game logic is accounted
    /// for. The delegate checks whether the product was dropped on a shelf slot or if it was just dropped anywhere and snapped back. 
    /// </summary>
    /// <param name="product"></param>
    /// <param name="slot"></param>
    /// <param name="snapBack"></param>
    private void onProductDropped(ShopKeeperProduct product, ShopKeeperShelfSlot slot, bool snapBack)
    {
        //Check if product is dropped on a valid slot.
        if (slot != null)
        {
            //Slot is valid and allowes dropping
            slot.allowDrop = snapBack;

            if (snapBack)
            {
                //Slot is valid and allows dropping...
                slot.productName = _emptyProductSprite;

                if (_currentState == TestState.AwaitingInput)
                    _audioPlayer.PlayOneShot(_productDropOnGridClip);

                if (_currentState == TestState.AwaitingInput || _currentState == TestState.IncorrectAnswer)
                {
                    //If dropping on the predefined slot, set back to visible so no masking occurs
                    product.visible = true;
                    product.hidden = false;
                }
            }
            else
            {
                // A real placement clears the name so the slot shows no sprite, while a snap back
                // restores the empty-product sprite.
                slot.productName = "";

                _audioPlayer.PlayOneShot(_productDropOnShelfClip);
            }
        }
        else // If there is no slot then the product was dropped off at the main grid..
        {
            if (_currentState == TestState.AwaitingInput || _currentState == TestState.IncorrectAnswer)
            {
                //If dropping on the predefined slot, set back to visible so no masking occurs
                product.visible = true;
                product.hidden = false;
            }
        }

        //Enabled input after dropping off product
        product.allowInput = true;

        // Only an actual placement triggers validation. A snap back never changes the verdict.
        if (!snapBack)
            validateAnswer();
    }

    /// <summary>
    /// The product, if clicked, will try to send itself to the first available slot that is allowed to take drops.
    /// </summary>
    private void onProductClicked(ShopKeeperProduct product, out ShopKeeperShelfSlot slot)
    {
        // The slot is always assigned, and stays null when no answer slot is free or input is not
        // awaited.
        slot = null;

        if (_currentState != TestState.AwaitingInput)
            return;

        // Picks the first empty answer slot in shelf order, then column order.
        foreach (ShopKeeperShelf shelf in _activeShelves)
        {
            for(int j = 0; j < _currentDifficulty.columns; j++)
            {
                if (_correctAnswers.ContainsKey(shelf[j]) && 
                    shelf[j].Product == null )
                {
                    slot = shelf[j];
                    product.allowInput = false;
                    return;
                }
            }
        }
    }
    #endregion

    /// <summary>
    /// This is where the majority of the game runs. Similar to the other games, we have use the coroutine for performing actions over
    /// arbitrary times. Because the answer/test rounds and dynamically created a lot of animations take place between states of rounds
    /// e.g. products appear then wait for time then disappear.
    /// </summary>
    private IEnumerator gameRunner()
    {
        // Wait for root tween to exit
        TweenAlpha rootTween = FindObjectOfType<UIRoot>().GetComponent<TweenAlpha>();
        // The round waits for the root fade to finish, so the intro panel does not appear
        // mid-fade.
        yield return new WaitForSeconds(rootTween.duration);

        calculateCurrentDifficulty();
        _menuBar.time = _currentDifficulty.levelTime;
        _menuBar.scoreReset();

        _reserveTime = _config.reserveTime;
        float responseTime = 0;

        // The loop stays in ShowingInfo until dismissing the intro moves the state to Starting.
        _currentState = TestState.ShowingInfo;
        _infoPanel.show();

        while (_currentState != TestState.GameComplete)
        {
            if( _currentState == TestState.Starting )
            {
                setupTest();
                _menuBar.maxTime = _currentDifficulty.levelTime;
                _currentState = TestState.ShowingTest;
            }

            //Calculate and show next test
            else if (_currentState == TestState.Idle)
            {
                calculateCurrentDifficulty();
                setupTest();
                _currentState = TestState.ShowingTest;
            }

            else if (_currentState == TestState.ShowingTest)
            {
                _promptBar.text = Localization.Get(_config.displayAnswersPrompt);
                _promptBar.enter();

                _shelvesTween.PlayForward();
                yield return new WaitForSeconds(_shelvesTween.duration);

                foreach (ShopKeeperShelf shelf in _activeShelves)
                {
                    for (int i = 0; i<_currentDifficulty.columns; i++)
                    {
                        shelf[i].visible = true;
                        _audioPlayer.PlayOneShot(_productAppear);
                        // Items appear one slot at a time. Reveal time is therefore shelves times
                        // columns times placeItemsTime, plus displayTime.
                        yield return new WaitForSeconds(_currentDifficulty.placeItemsTime);
                    }
                }

                yield return new WaitForSeconds(_currentDifficulty.displayTime);

                foreach (ShopKeeperShelf shelf in _activeShelves)
                    shelf.visible = false;

                _promptBar.exit();
                // Waits for the shelf fade-out before the slots are emptied, so the change stays
                // hidden.
                yield return new WaitForSeconds(_shelfTweenDuration);

                //Activate slot drop zones and input
                foreach (ShopKeeperShelfSlot slot in _correctAnswers.Keys)
                {
                    slot.productName = _emptyProductSprite;
                    slot.allowDrop = true;
                }

                _promptBar.text = Localization.Get(_config.awaintingAnswersPrompt);
                _promptBar.enter();

                foreach (ShopKeeperShelf shelf in _activeShelves)
                    shelf.visible = true;

                foreach (ShopKeeperProduct product in _activeProducts)
                    product.visible = true;

                _productTween.PlayForward();
                yield return new WaitForSeconds(_shelfTweenDuration);

                foreach (ShopKeeperShelfSlot slot in _correctAnswers.Keys)
                    slot.allowDrop = true;

                foreach (ShopKeeperProduct product in _activeProducts)
                    product.allowInput = true;

                responseTime = Time.time;
                _currentState = TestState.AwaitingInput;
            }

            else if (_currentState == TestState.AwaitingInput)
            {
                // Once the timer runs out, input is still accepted until the reserve time drains.
                // The reserve is reduced by deltaTime once per frame, and only while input is
                // awaited.
                if (_menuBar.time <= 0)
                {
                    if( _reserveTime <= 0 )
                      _currentState = TestState.GameComplete;
                    else
                        _reserveTime -= Time.deltaTime;
                }
            }

            else if (_currentState == TestState.CorrectAnswer)
            {
                // Response time runs from the start of input, or from the previous verdict within
                // the same round.
                _stats.responseTimes.Add(Time.time - responseTime);
                responseTime = Time.time;

                _audioPlayer.PlayOneShot(_correctClip);

                bool firstTry = true;
                int scoreToAdd = 0;
                ShopKeeperProduct[] answeredProducts = _shelves.SelectMany<ShopKeeperShelf, ShopKeeperShelfSlot>(shelf => shelf.Slots).Where<ShopKeeperShelfSlot>(slot => slot.visible).Select<ShopKeeperShelfSlot, ShopKeeperProduct>(slot => slot.Product).Where<ShopKeeperProduct>(product => product != null).ToArray();

                foreach (ShopKeeperProduct product in answeredProducts)
                {
                    product.allowInput = false;

                    // Products scored during an earlier wrong verdict are skipped, so no product
                    // is scored twice.
                    if(!product.scored)
                    {
                        _stats.correct++;

                        product.bounce();
                        scoreToAdd += _currentDifficulty.score.correct;
                    }
                    else
                        firstTry = false;
                }

                //score first and award difficulty bonus
                if (scoreToAdd > 0)
                    onScoreEvent( this, scoreToAdd, true );

                _stats.currentCorrect++;
                // The round counts toward level up before the fade-out, so the next Idle step uses
                // the new level.
                evaluateScore();

                yield return new WaitForSeconds(_config.answerDisplayTime);

                foreach (ShopKeeperShelf shelf in _activeShelves)
                    shelf.visible = false;

                foreach (ShopKeeperProduct product in answeredProducts)
                    product.visible = false;

                yield return new WaitForSeconds(_shelfTweenDuration);

                foreach (ShopKeeperProduct product in answeredProducts)
                {
                    product.reset();
                    product.scored = false;
                }

                _currentState = TestState.Transitioning;
            }

            else if( _currentState == TestState.IncorrectAnswer )
            {
                _stats.responseTimes.Add(Time.time - responseTime);
                responseTime = Time.time;

                _audioPlayer.PlayOneShot(_incorrectClip);

                _stats.incorrect++;
                _stats.currentIncorrect++;
                evaluateScore();

                ShopKeeperProduct[] answeredProducts = _shelves.SelectMany<ShopKeeperShelf, ShopKeeperShelfSlot>(shelf => shelf.Slots).Where<ShopKeeperShelfSlot>(slot => slot.visible).Select<ShopKeeperShelfSlot, ShopKeeperProduct>(slot => slot.Product).Where<ShopKeeperProduct>(product => product != null).ToArray();
                List<ShopKeeperProduct> correctProducts = new List<ShopKeeperProduct>();
                List<ShopKeeperProduct> incorrectProducts = new List<ShopKeeperProduct>();

                foreach (ShopKeeperProduct product in answeredProducts)
                {
                    ShopKeeperShelfSlot container = product.Container;
                    if (container != null &&
                        _correctAnswers.ContainsKey(container) &&
                        !product.scored )
                    {
                        if (_correctAnswers[container] == product.productName)
                            correctProducts.Add(product);
                        else
                            incorrectProducts.Add(product);
                    }
                }

                int correctScoreToAdd = 0;
                foreach (ShopKeeperProduct product in correctProducts)
                {
                    this._stats.correct++;

                    product.bounce();

                    product.scored = true;
                    correctScoreToAdd += _currentDifficulty.score.correct;
                }

                int incorrectScoreToAdd = 0;
                foreach (ShopKeeperProduct product in incorrectProducts)
                {
                    product.shake();

                    incorrectScoreToAdd += _currentDifficulty.score.incorrect;
                }

                // Correct points are always passed with false. Incorrect points are passed with
                // true only when they are negative.
                onScoreEvent(this, correctScoreToAdd, false);
                onScoreEvent(this, incorrectScoreToAdd, (incorrectScoreToAdd < 0));

                foreach (ShopKeeperProduct product in answeredProducts)
                    product.allowInput = false;
                 
                // Waits half of answerDisplayTime, or the full time when the level dropped and
                // some placements were right. For example, 2 seconds becomes 1 second.
                yield return new WaitForSeconds(_config.answerDisplayTime / ((_leveledDown && correctProducts.Count > 0) ? 1.0f : 2.0f));

                //Reset all incorrect products
                foreach (ShopKeeperProduct product in incorrectProducts)
                {
                    // After a level down, wrong products are left in place because the round ends
                    // below. Otherwise their slots are cleared so they can be placed again.
                    if (product && !_leveledDown)
                    {
                        ShopKeeperShelfSlot container = product.Container;
                        container.Reset();
                        product.reset();
                        product.allowInput = true;
                    }
                }

                //Reset un-allow input for all correct products
                foreach (ShopKeeperProduct product in correctProducts)
                    product.allowInput = false;

                if (_leveledDown)
                {
                    foreach (ShopKeeperShelf shelf in _activeShelves)
                        shelf.visible = false;

                    foreach (ShopKeeperProduct product in answeredProducts)
                        product.visible = false;

                    yield return new WaitForSeconds(_shelfTweenDuration);

                    foreach (ShopKeeperProduct product in answeredProducts)
                    {
                        product.reset();
                        product.scored = false;
                    }

                    _currentState = TestState.Transitioning;
                }
                else
                    _currentState = TestState.AwaitingInput;
            }

            else if (_currentState == TestState.Transitioning)
            {
                // A round counts as cleared only if it did not end in a level down.
                if (!_leveledDown)
                    _stats.roundsCleared++;

                //Reset level down state
                _leveledDown = false;

                // The incorrect streak counts only within a round. The correct streak is cleared
                // only on a level change.
                _stats.currentIncorrect = 0;

                _shelvesTween.PlayReverse();
                _promptBar.exit();
                _productTween.PlayReverse();
                yield return new WaitForSeconds(_productTween.duration);

                //Reset or show final panel
                if (_menuBar.time <= 0)
                    _currentState = TestState.GameComplete;
                else
                    _currentState = TestState.Idle;
            }
            

            // GameComplete leaves the loop without waiting another frame.
            if (_currentState != TestState.GameComplete)
                yield return 0;
        }

        _audioPlayer.PlayOneShot(_gameOverClip);

        ShopKeeperProduct[] clonedProducts  = _shelves.SelectMany<ShopKeeperShelf, ShopKeeperShelfSlot>(shelf => shelf.Slots).Where<ShopKeeperShelfSlot>(slot => slot.visible).Select<ShopKeeperShelfSlot, ShopKeeperProduct>(slot => slot.Product).Where<ShopKeeperProduct>(product => product != null).ToArray();
        foreach (ShopKeeperProduct product in clonedProducts)
            product.reset();

        yield return new WaitForSeconds(_shelfTweenDuration);

        foreach (ShopKeeperProduct product in _activeProducts)
            product.allowInput = false;

        _shelvesTween.PlayReverse();
        _promptBar.exit();
        _productTween.PlayReverse();

        //Show Results
        _resultsPanel.resetStats();
        _resultsPanel.addStat("Score", _menuBar.score.ToString("N0"));
        _resultsPanel.addStat("Correct", _stats.correct.ToString("N0"));

        float responseSum = 0;
        foreach (float time in _stats.responseTimes)
            responseSum += time;

        if (_stats.responseTimes.Count > 0)
            responseSum /= _stats.responseTimes.Count;

        // Shows two decimals with leading zeros removed, so 0.75 becomes ".75" and 12.50 is
        // unchanged.
        _resultsPanel.addStat("Avg Response", responseSum.ToString("N2").TrimStart(new char[] {'0'})  );
        _resultsPanel.addStat("Rounds Cleared", _stats.roundsCleared.ToString("N0"));

        _resultsPanel.showResults();

        if (_currentSession != null )
            _currentSession.finishGame( _currentLevel, _menuBar.score );

        yield break;
    }

    private void evaluateScore()
    {
        // Level down is checked first, so a round that meets both thresholds always drops.
        // levelDecrease is added, so it is expected to be negative.
        if (_stats.currentIncorrect >= _currentDifficulty.score.levelDown )
        {
            _currentLevel += _config.levelDecrease;
            _stats.currentCorrect = 0;
            _leveledDown = true;
        }
        else if (_stats.currentCorrect >= _currentDifficulty.score.levelUp)
        {
            _currentLevel += _config.levelIncrease;
            _stats.currentCorrect = 0;
        }

        // Keeps the level within 0 to maxLevel after either change.
        if (_currentLevel < 0)
            _currentLevel = 0;
        else if (_currentLevel > _config.maxLevel)
            _currentLevel = _config.maxLevel;
    }

    private void calculateCurrentDifficulty()
    {
        // Clamped again here because the restart offset and config loads can move the level out of
        // range.
        _currentLevel = Mathf.Clamp( _currentLevel, 0, _config.maxLevel );

        // The level maps to a 0 to 1 position along the weight curves, so level 5 of 10 gives 0.5.
        float percent = (float)_currentLevel / (float)_config.maxLevel;
        _currentDifficulty = DifficultyHelper.AverageFields<ShopKeeper.Config.Difficulty, ShopKeeper.Config.Weights>( _config.lowestDifficulty,
                                                                                                                      _config.highestDifficulty, 
                                                                                                                      _config.difficultyWeights,
                                                                                                                      percent );

        //Round off times so that they're more human friendly
        DifficultyHelper.Round(ref _currentDifficulty.levelTime, _config.levelTimeRounding);
    }
    #endregion

    #region Classes
    [Serializable]
    public class Config : XmlConfig
    {
        [DifficultyAttribute(DifficultyAttribute.Difficulty.Lowest)]
        public Difficulty lowestDifficulty;

        [DifficultyAttribute(DifficultyAttribute.Difficulty.Highest)]
        public Difficulty highestDifficulty;

        [DifficultyAttribute(DifficultyAttribute.Difficulty.Weights)]
        public Weights difficultyWeights;

        [Tooltip("The maximum difficulty level")]
        public int maxLevel;

        [Tooltip("Number of levels to increase once the @Scoring.levelUp is triggered")]
        public int levelIncrease;

        /// <summary>
        /// This value is added to the level when the levelDown threshold is met in evaluateScore.
        /// </summary>
        [Tooltip("Number of levels to decrease once the @Scoring.levelUp is triggered")]
        public int levelDecrease;

        [TooltipRange("Round the averaged time to N seconds", 1f, 120f)]
        public float levelTimeRounding = 5;

        [TooltipRange("Round the current scoring to multiples of N", 1, 10000)]
        public int levelScoreRounding = 10;

        [TooltipRange("Display time for correct/incorrect answers", 0f, 10f)]
        public float answerDisplayTime;

        [Tooltip("Prompt to display when answers are being shown")]
        public string displayAnswersPrompt;

        [Tooltip("Prompt to show when awaiting answers")]
        public string awaintingAnswersPrompt;

        [Tooltip("Reserve Time to input")]
        public float reserveTime;

        [Serializable]
        public class Difficulty
        {
            [TooltipRange("Shelves", 2, 6)]
            public int shelves;

            [TooltipRange("Columns", 2, 3)]
            public int columns;

            /// <summary>
            /// Must not exceed shelves times columns, or the answer loop in setupTest cannot
            /// finish.
            /// </summary>
            [TooltipRange("Answers", 2, 8)]
            public int answers;

            [TooltipRange("Number of seconds to show answers", 0f, 10f)]
            public float displayTime;

            [TooltipRange("Delay time between placing items", 0f, 1f)]
            public float placeItemsTime;

            [TooltipRange("Chance of an entire row being answers", 0f, 1f)]
            public float entireRowFrequency;

            [TooltipRange("Chance of an entire column being answers", 0f, 1f)]
            public float entireColumnFrequency;

            public Scoring score;

            [Tooltip("The total time at the current difficulty level")]
            public float levelTime;

            public int restartRankOffset;
            
            [Serializable]
            public class Scoring
            {
                [Tooltip("Correct Score")]
                public int correct;

                [Tooltip("Incorrect Score")]
                public int incorrect;

                [Tooltip("Number of correct answers to trigger a level up")]
                public int levelUp;

                [Tooltip("Number of incorrect answers to trigger a level down")]
                public int levelDown;
            }
        }

        [Serializable]
        public class Weights
        {
            public AnimationCurve shelves;
            public AnimationCurve columns;
            public AnimationCurve answers;
            public AnimationCurve displayTime;
            public AnimationCurve placeItemsTime;
            public AnimationCurve entireRowFrequency;
            public AnimationCurve entireColumnFrequency;

            public Scoring score;

            [Serializable]
            public class Scoring
            {
                public AnimationCurve correct;
                public AnimationCurve incorrect;
                public AnimationCurve levelUp;
                public AnimationCurve levelDown;
            }
            public AnimationCurve levelTime;
            
            public AnimationCurve restartRankOffset;
        }
    } //end class

    enum TestState
    {
        Starting,
        Idle,
        ShowingInfo,
        ShowingTest,
        AwaitingInput,
        CorrectAnswer,
        IncorrectAnswer,
        Transitioning,
        GameComplete,
    }

    class Stats
    {
        public int currentCorrect;
        public int currentIncorrect;
        public int correct;
        public int incorrect;
        public int total;
        public List<float> responseTimes;
        public int roundsCleared;
    }
    #endregion
}//end class
